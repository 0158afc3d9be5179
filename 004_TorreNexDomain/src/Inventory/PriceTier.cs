/*
 * A named price level that ProductPrice rows point to; SortOrder orders the levels.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class PriceTier : AuditableEntity
{
    public string Name { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}
