/*
 * Sales invoice header with an optional Customer plus DisplayCustomerName text, an optional
 * PriceTierId, totals in paisa, status and MetadataJson; Lines starts as an empty list of
 * SalesInvoiceLine rows.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Commercial;

public class SalesInvoice : AuditableEntity
{
    public string InvoiceNo { get; set; } = string.Empty;

    public string InvoiceType { get; set; } = string.Empty;

    public DateTime InvoiceDateUtc { get; set; }

    public Guid? CustomerId { get; set; }

    public Customer? Customer { get; set; }

    public string? DisplayCustomerName { get; set; }

    public Guid? PriceTierId { get; set; }

    public long GrossAmountPaisa { get; set; }

    public long DiscountPaisa { get; set; }

    public long TaxPaisa { get; set; }

    public long NetAmountPaisa { get; set; }

    public string Status { get; set; } = string.Empty;

    public string MetadataJson { get; set; } = string.Empty;

    public ICollection<SalesInvoiceLine> Lines { get; set; } = new List<SalesInvoiceLine>();
}
