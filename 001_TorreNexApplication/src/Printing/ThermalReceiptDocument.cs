/*
 * Immutable records carry a sale receipt's header, item lines, totals and tenders to printing.
 */
namespace TorreNex.Application.Printing;

/// <summary>
/// Trailing parameters default to null, so callers may leave out customer, cashier, terminal,
/// payment list and footer.
/// </summary>
public sealed record ThermalReceiptDocument(
    string BusinessName,
    string? Address,
    string InvoiceNo,
    DateTime InvoiceDate,
    IReadOnlyList<ReceiptLineDocument> Lines,
    decimal Subtotal,
    decimal Discount,
    decimal Tax,
    decimal Total,
    decimal Paid,
    decimal ChangeDue,
    string PaymentMethod,
    string? BusinessPhone = null,
    string? CustomerName = null,
    string? CustomerPhone = null,
    string? CashierName = null,
    string? TerminalName = null,
    IReadOnlyList<ReceiptPaymentDocument>? Payments = null,
    string? FooterNote = null);

/// <summary>
/// One entry of the receipt's payment list, with an optional reference number.
/// </summary>
public sealed record ReceiptPaymentDocument(
    string Method,
    decimal Amount,
    string? ReferenceNo = null);
