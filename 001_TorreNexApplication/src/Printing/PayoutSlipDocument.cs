/*
 * Non-sealed record for a payout slip; BusinessName is optional and defaults to null.
 */
namespace TorreNex.Application.Printing;

public record PayoutSlipDocument(
    string ReferenceNo,
    DateTime OccurredAt,
    string CashierName,
    decimal Amount,
    string Reason,
    string? BusinessName = null);
