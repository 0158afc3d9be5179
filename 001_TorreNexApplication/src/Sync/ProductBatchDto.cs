namespace TorreNex.Application.Sync;

/// <summary>
/// A batch / lot of a single batch-tracked product, as seen by the store a device syncs against.
/// </summary>
/// <param name="Id">The batch's id.</param>
/// <param name="BatchNo">Supplier lot/batch number.</param>
/// <param name="ExpiryDate">The lot's expiry date, or <c>null</c> for a non-expiring batch.</param>
/// <param name="StockOnHand">Units of this product currently in this batch at the store.</param>
public sealed record ProductBatchDto(
    Guid Id,
    string BatchNo,
    DateOnly? ExpiryDate,
    decimal StockOnHand);
