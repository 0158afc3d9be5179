/*
 * Ledger account referenced by JournalLine, with code, name, free-text AccountType and an IsSystem
 * flag.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Accounting;

public class LedgerAccount : AuditableEntity
{
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string AccountType { get; set; } = string.Empty;

    public bool IsSystem { get; set; }
}
