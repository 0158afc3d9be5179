/*
 * Customer ledger row holding debit and credit in paisa plus balance and points after it, tied to
 * a source document; AppDbContext cascades deletes from Customer.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Commercial;

public class CustomerTransaction : AuditableEntity
{
    public Guid CustomerId { get; set; }

    public DateTime OccurredAtUtc { get; set; }

    public string TransactionType { get; set; } = string.Empty;

    public string ReferenceNo { get; set; } = string.Empty;

    public string SourceDocumentType { get; set; } = string.Empty;

    public Guid? SourceDocumentId { get; set; }

    public long DebitPaisa { get; set; }

    public long CreditPaisa { get; set; }

    public long BalanceAfterPaisa { get; set; }

    public long PointsDelta { get; set; }

    public long PointsBalanceAfter { get; set; }

    public string? Notes { get; set; }
}
