/*
 * A lot of one product with its own batch number and optional expiry date; any other batch details
 * are kept as JSON text.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class ProductBatch : AuditableEntity
{
    public Guid ProductId { get; set; }

    public Product? Product { get; set; }

    public string BatchNo { get; set; } = string.Empty;

    public DateOnly? ExpiryDate { get; set; }

    public string BatchAttributesJson { get; set; } = string.Empty;
}
