/*
 * Payment amount in paisa with method and reference text, tied to a party through PartyType and an
 * optional PartyId, and to an optional source document.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Commercial;

public class Payment : AuditableEntity
{
    public DateTime PaidAtUtc { get; set; }

    public string PartyType { get; set; } = string.Empty;

    public Guid? PartyId { get; set; }

    public string Method { get; set; } = string.Empty;

    public long AmountPaisa { get; set; }

    public string ReferenceNo { get; set; } = string.Empty;

    public string SourceDocumentType { get; set; } = string.Empty;

    public Guid? SourceDocumentId { get; set; }
}
