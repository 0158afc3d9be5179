/*
 * One sales invoice line for a product and optional batch, holding the product name and SKU as
 * separate snapshot text; quantity is in micro-units and every amount is in paisa.
 */
using TorreNex.Domain.Common;
using TorreNex.Domain.Inventory;

namespace TorreNex.Domain.Commercial;

public class SalesInvoiceLine : AuditableEntity
{
    public Guid SalesInvoiceId { get; set; }

    public SalesInvoice SalesInvoice { get; set; } = null!;

    public Guid ProductId { get; set; }

    public Product Product { get; set; } = null!;

    public Guid? ProductBatchId { get; set; }

    public string ProductNameSnapshot { get; set; } = string.Empty;

    public string SkuSnapshot { get; set; } = string.Empty;

    public long QuantityMicroUnits { get; set; }

    public long UnitPricePaisa { get; set; }

    public long DiscountPaisa { get; set; }

    public long TaxPaisa { get; set; }

    public long LineTotalPaisa { get; set; }
}
