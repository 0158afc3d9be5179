/*
 * A unit with a display symbol; AllowsFractional says whether quantities may be non-whole.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class UnitOfMeasure : AuditableEntity
{
    public string Name { get; set; } = string.Empty;

    public string Symbol { get; set; } = string.Empty;

    public bool AllowsFractional { get; set; }
}
