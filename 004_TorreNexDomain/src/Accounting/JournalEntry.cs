/*
 * Journal voucher header with date, voucher number, optional narration and source document; Lines
 * starts as an empty list of JournalLine rows.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Accounting;

public class JournalEntry : AuditableEntity
{
    public DateTime EntryDateUtc { get; set; }

    public string VoucherNo { get; set; } = string.Empty;

    public string? Narration { get; set; }

    public string SourceDocumentType { get; set; } = string.Empty;

    public Guid? SourceDocumentId { get; set; }

    public ICollection<JournalLine> Lines { get; set; } = new List<JournalLine>();
}
