/*
 * Cash drawer session for one user, with amounts in paisa and an optional PosShift link;
 * ClosedAtUtc stays null while open, and AppDbContext defaults ShiftStatus to Open.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Commercial;

public class CashboxShift : AuditableEntity
{
    public Guid UserId { get; set; }

    public Guid? PosShiftId { get; set; }

    public string CashierName { get; set; } = string.Empty;

    public DateTime OpenedAtUtc { get; set; }

    public DateTime? ClosedAtUtc { get; set; }

    public long OpeningBalancePaisa { get; set; }

    public long ClosingBalancePaisa { get; set; }

    public long CashInPaisa { get; set; }

    public long CashOutPaisa { get; set; }

    public long ExpectedClosingBalancePaisa { get; set; }

    public long DiscrepancyPaisa { get; set; }

    public string ShiftStatus { get; set; } = string.Empty;
}
