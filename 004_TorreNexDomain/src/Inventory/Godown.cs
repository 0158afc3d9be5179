/*
 * A stock location that RackLocation and StockLedgerEntry refer to by GodownId, with an active
 * flag.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Inventory;

public class Godown : AuditableEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Address { get; set; }

    public string? ManagerName { get; set; }

    public bool IsActive { get; set; }
}
