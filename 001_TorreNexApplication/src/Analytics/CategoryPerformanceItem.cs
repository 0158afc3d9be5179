/*
 * Immutable record holding one category's revenue, quantity sold and revenue share.
 */
namespace TorreNex.Application.Analytics;

public sealed record CategoryPerformanceItem(
    string CategoryName,
    decimal Revenue,
    decimal QuantitySold,
    decimal RevenueSharePercent);
