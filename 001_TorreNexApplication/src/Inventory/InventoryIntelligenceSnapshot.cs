/*
 * Declares immutable record types that carry an inventory summary: headline counts and a suggested
 * purchase value, plus per-product lists of alerts, velocity items and purchase recommendations.
 */
namespace TorreNex.Application.Inventory;

/// <summary>
/// As a positional record, equality compares every value, but the list members compare by
/// reference, not by contents.
/// </summary>
public sealed record InventoryIntelligenceSnapshot(
    DateTime GeneratedAtUtc,
    int TotalActiveProducts,
    int LowStockCount,
    int OutOfStockCount,
    int ExpiryRiskCount,
    int ExpiredBatchCount,
    int SlowMovingCount,
    int DeadStockCount,
    decimal SuggestedPurchaseValue,
    IReadOnlyList<LowStockAlertItem> LowStockAlerts,
    IReadOnlyList<ExpiryAlertItem> ExpiryAlerts,
    IReadOnlyList<StockVelocityItem> FastMovingItems,
    IReadOnlyList<StockVelocityItem> SlowMovingItems,
    IReadOnlyList<PurchaseRecommendationItem> PurchaseRecommendations);

/// <summary>
/// Severity is a plain string, so producers and consumers must agree on its values.
/// </summary>
public sealed record LowStockAlertItem(
    Guid ProductId,
    string Sku,
    string ProductName,
    string? CategoryName,
    string UnitSymbol,
    decimal StockOnHand,
    decimal ReorderLevel,
    decimal ShortageQuantity,
    decimal AverageCost,
    decimal StockValue,
    string Severity);
