/*
 * Immutable record for one product's purchase suggestion, pairing stock and reorder figures with
 * recommended quantity, costs and a reason.
 */
namespace TorreNex.Application.Inventory;

public sealed record PurchaseRecommendationItem(
    Guid ProductId,
    string Sku,
    string ProductName,
    string UnitSymbol,
    decimal StockOnHand,
    decimal ReorderLevel,
    decimal RecommendedQuantity,
    decimal AverageCost,
    decimal EstimatedCost,
    string Reason);
