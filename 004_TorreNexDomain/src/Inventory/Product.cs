/*
 * Catalogue item found by Sku or optional barcode, linked to an optional category and a required
 * base unit; free-form attributes live in JSON text that starts as an empty object, and tax rules
 * live in JSON text as well.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class Product : AuditableEntity
{
    public string Sku { get; set; } = string.Empty;

    public string? PrimaryBarcode { get; set; }

    public string Name { get; set; } = string.Empty;

    public Guid? CategoryId { get; set; }

    public Category? Category { get; set; }

    public Guid BaseUnitId { get; set; }

    public bool IsActive { get; set; }

    public string DynamicAttributesJson { get; set; } = "{}";

    public string TaxPolicyJson { get; set; } = string.Empty;

    public DateTime UpdatedUtc { get; set; }

    public bool IsDirty { get; set; }
}
