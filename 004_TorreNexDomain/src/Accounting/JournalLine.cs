/*
 * Holds debit and credit amounts in paisa against one LedgerAccount within one JournalEntry, with
 * both foreign key ids and navigation properties.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Accounting;

public class JournalLine : AuditableEntity
{
    public Guid JournalEntryId { get; set; }

    public JournalEntry JournalEntry { get; set; } = null!;

    public Guid LedgerAccountId { get; set; }

    public LedgerAccount LedgerAccount { get; set; } = null!;

    public long DebitPaisa { get; set; }

    public long CreditPaisa { get; set; }
}
