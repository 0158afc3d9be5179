/*
 * Positional records holding the data handed to print layouts: an A4 invoice with business,
 * customer, line and total fields, and a barcode sticker sheet made of items.
 */
namespace TorreNex.Application.Printing;

public sealed record A4InvoiceDocument(
    string BusinessName,
    string BusinessAddress,
    string BusinessPhone,
    string VatRegistrationNo,
    string InvoiceNo,
    DateTime InvoiceDate,
    string CustomerName,
    string CustomerPhone,
    string CustomerAddress,
    string PriceTier,
    IReadOnlyList<InvoiceLineDocument> Lines,
    decimal Subtotal,
    decimal Discount,
    decimal Tax,
    decimal Total,
    string Notes);

/// <summary>
/// Nothing here keeps Columns and Rows positive or Items non-empty.
/// </summary>
public sealed record BarcodeStickerDocument(
    string BusinessName,
    IReadOnlyList<BarcodeStickerItemDocument> Items,
    int Columns,
    int Rows);

public sealed record BarcodeStickerItemDocument(
    string Sku,
    string ProductName,
    string BarcodeValue,
    decimal Price,
    int Copies);
