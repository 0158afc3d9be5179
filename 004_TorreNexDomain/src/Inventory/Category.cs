/*
 * A named product grouping that Product points to through CategoryId.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class Category : AuditableEntity
{
    public string Name { get; set; } = string.Empty;
}
