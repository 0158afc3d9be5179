/*
 * Supplier invoice header with number, date, supplier id, net amount in paisa and status text,
 * without a line collection.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Commercial;

public class PurchaseInvoice : AuditableEntity
{
    public string InvoiceNo { get; set; } = string.Empty;

    public DateTime InvoiceDateUtc { get; set; }

    public Guid SupplierId { get; set; }

    public long NetAmountPaisa { get; set; }

    public string Status { get; set; } = string.Empty;
}
