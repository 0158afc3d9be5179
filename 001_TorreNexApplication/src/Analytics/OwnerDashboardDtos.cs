using TorreNex.Application.Inventory;

namespace TorreNex.Application.Analytics;

/// <summary>
/// Represents the complete data snapshot required by the owner executive dashboard.
/// </summary>
/// <param name="GeneratedAtUtc">
/// The UTC timestamp when this dashboard snapshot was generated.
/// </param>
/// <param name="TotalSales">
/// The total gross sales amount across all matching POS sales.
/// </param>
/// <param name="TotalCreditReceivables">
/// The total outstanding receivables from credit sales.
/// </param>
/// <param name="CurrentStockValue">
/// The current total inventory valuation based on stock quantity and moving average cost.
/// </param>
/// <param name="MonthlyProfit">
/// The monthly profit.
/// </param>
/// <param name="NetProfitLoss">
/// The net monthly profit or loss after COGS and operating expenses.
/// </param>
/// <param name="CostOfGoodsSold">
/// The total cost of goods sold for the selected period.
/// </param>
/// <param name="OperatingExpenses">
/// The total operating expenses.
/// </param>
/// <param name="TaxSummary">
/// The tax summary sent by the dashboard application layer.
/// </param>
/// <param name="DailySalesTrend">
/// The daily sales trend.
/// </param>
/// <param name="WeeklySalesTrend">
/// The weekly sales trend.
/// </param>
/// <param name="MonthlySalesTrend">
/// The monthly sales trend.
/// </param>
/// <param name="CategoryPerformance">
/// The category-wise product performance breakdown.
/// </param>
/// <param name="LowStockAlerts">
/// The merchandise products that are currently at or below their low-stock alert threshold.
/// </param>
/// <param name="ExpiryAlerts">
/// The merchandise product batches that are expiring soon or have already expired.
/// </param>
public sealed record OwnerDashboardSnapshot(
    DateTime GeneratedAtUtc,
    decimal TotalSales,
    decimal TotalCreditReceivables,
    decimal CurrentStockValue,
    decimal MonthlyProfit,
    decimal NetProfitLoss,
    decimal CostOfGoodsSold,
    decimal OperatingExpenses,
    TaxSummaryDto TaxSummary,
    IReadOnlyList<SalesTrendPoint> DailySalesTrend,
    IReadOnlyList<SalesTrendPoint> WeeklySalesTrend,
    IReadOnlyList<SalesTrendPoint> MonthlySalesTrend,
    IReadOnlyList<CategoryPerformanceItem> CategoryPerformance,
    IReadOnlyList<LowStockAlertItem> LowStockAlerts,
    IReadOnlyList<ExpiryAlertItem> ExpiryAlerts);

/// <summary>
/// Represents a single sales trend data point.
/// </summary>
/// <param name="PeriodStart">
/// The UTC start timestamp of the trend period.
/// </param>
/// <param name="Label">
/// The trend label used by charts.
/// </param>
/// <param name="Revenue">
/// The sales revenue for the trend period.
/// </param>
public sealed record SalesTrendPoint(
    DateTime PeriodStart,
    string Label,
    decimal Revenue);

/// <summary>
/// Represents a tax summary DTO sent to the dashboard application layer.
/// </summary>
/// <param name="TaxableSales">
/// The total taxable sales in the selected date range.
/// </param>
/// <param name="VatCollected">
/// The VAT amount collected in the selected date range.
/// </param>
/// <param name="AverageVatRatePercent">
/// The average VAT rate percentage in the selected date range.
/// </param>
/// <param name="FromDate">
/// The local start date of the tax summary period.
/// </param>
/// <param name="ToDate">
/// The local end date of the tax summary period.
/// </param>
public sealed record TaxSummaryDto(
    decimal TaxableSales,
    decimal VatCollected,
    decimal AverageVatRatePercent,
    DateTime FromDate,
    DateTime ToDate);
