/*
 * Request and response shapes for sending a completed sale to a sync service, with line and
 * payment details.
 */
namespace TorreNex.Application.Sync;

public sealed record SaleSyncRequestDto(
    string RequestedInvoiceNo,
    string InvoiceType,
    DateTime InvoiceDateUtc,
    Guid? CustomerId,
    string PaymentMethod,
    decimal GrossAmount,
    decimal Discount,
    decimal Tax,
    decimal NetAmount,
    decimal AmountReceived,
    decimal ChangeDue,
    string TerminalName,
    IReadOnlyList<SaleLineSyncDto> Lines,
    IReadOnlyList<PaymentSyncDto> Payments,
    long RedeemedPoints = 0);

public sealed record PaymentSyncDto(
    string Method,
    decimal Amount,
    string ReferenceNo = "");

/// <summary>
/// InvoiceId and InvoiceNo are nullable, so callers should check them before use.
/// </summary>
public sealed record SaleSyncResponseDto(
    bool Accepted,
    Guid? InvoiceId,
    string? InvoiceNo,
    string Message);
