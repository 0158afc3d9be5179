/*
 * Positional record pairing a product's id, SKU and name with its stock on hand.
 */
namespace TorreNex.Application.Sync;

public sealed record InventoryStockDto(
    Guid ProductId,
    string Sku,
    string Name,
    decimal StockOnHand);
