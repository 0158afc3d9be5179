/*
 * Immutable invoice line record; LineTotal is supplied by the caller, not computed here.
 */
namespace TorreNex.Application.Printing;

public sealed record InvoiceLineDocument(
    string Sku,
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal Tax,
    decimal LineTotal);
