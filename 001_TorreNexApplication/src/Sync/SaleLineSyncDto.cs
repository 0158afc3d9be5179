namespace TorreNex.Application.Sync;

/// <summary>
/// A single line on a sale being synced from a POS terminal.
/// </summary>
/// <param name="BatchId">
/// The batch this line drew from, for a batch-tracked product. <c>null</c> for a non-tracked product.
/// </param>
public sealed record SaleLineSyncDto(
    Guid ProductId,
    string Sku,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal Tax,
    decimal LineTotal,
    Guid? BatchId = null);
