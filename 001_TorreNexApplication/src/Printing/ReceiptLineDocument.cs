/*
 * Immutable receipt line record; unlike invoice lines, it has no discount or tax fields.
 */
namespace TorreNex.Application.Printing;

public sealed record ReceiptLineDocument(
    string Sku,
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal);
