/*
 * Immutable record of one cashier shift's times and cash totals, passed to printing.
 */
namespace TorreNex.Application.Printing;

/// <summary>
/// Computes nothing: the expected balance and discrepancy are passed in already calculated.
/// </summary>
public sealed record ShiftZReportDocument(
    string BusinessName,
    string? Address,
    string CashierName,
    DateTime OpenedAt,
    DateTime ClosedAt,
    decimal OpeningCash,
    decimal TotalCashSales,
    decimal TotalCashRefunds,
    decimal ExpectedClosingBalance,
    decimal ActualClosingBalance,
    decimal DiscrepancyAmount);
