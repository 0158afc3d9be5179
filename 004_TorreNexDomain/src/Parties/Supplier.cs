/*
 * A supplier, recorded by name alone.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Parties;

public class Supplier : AuditableEntity
{
    public string Name { get; set; } = string.Empty;
}
