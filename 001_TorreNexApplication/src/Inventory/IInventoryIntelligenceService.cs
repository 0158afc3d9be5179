/*
 * Immutable records describe one batch's expiry alert row and a set of day windows plus a
 * per-section row cap.
 */
namespace TorreNex.Application.Inventory;

public sealed record ExpiryAlertItem(
    Guid ProductId,
    Guid BatchId,
    string Sku,
    string ProductName,
    string BatchNo,
    DateOnly? ExpiryDate,
    int? DaysToExpire,
    decimal BatchStock,
    string Severity);

/// <summary>
/// Every parameter has a default, so new InventoryIntelligenceOptions() gives 30, 30, 90 and 250.
/// </summary>
public sealed record InventoryIntelligenceOptions(
    int NearExpiryDays = 30,
    int SalesVelocityDays = 30,
    int DeadStockDays = 90,
    int MaxRowsPerSection = 250);
