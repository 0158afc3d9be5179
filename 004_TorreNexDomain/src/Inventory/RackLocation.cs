/*
 * A coded shelf position inside the godown named by GodownId.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class RackLocation : AuditableEntity
{
    public Guid GodownId { get; set; }

    public string Code { get; set; } = string.Empty;
}
