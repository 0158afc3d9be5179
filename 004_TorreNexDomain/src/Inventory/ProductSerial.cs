/*
 * One serial-numbered unit of a product, optionally tied to a batch, with optional warranty start
 * and end dates and further warranty detail as JSON text.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class ProductSerial : AuditableEntity
{
    public Guid ProductId { get; set; }

    public Product Product { get; set; } = null!;

    public Guid? ProductBatchId { get; set; }

    public ProductBatch? ProductBatch { get; set; }

    public string SerialNumber { get; set; } = string.Empty;

    public DateOnly? WarrantyStartDate { get; set; }

    public DateOnly? WarrantyEndDate { get; set; }

    public string WarrantyJson { get; set; } = string.Empty;
}
