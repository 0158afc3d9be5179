/*
 * Point-of-sale shift for one user with cash totals in paisa; ClosedAt stays null while open, and
 * CashboxShift can refer to it through PosShiftId.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Commercial;

public class PosShift : AuditableEntity
{
    public Guid UserId { get; set; }

    public string CashierName { get; set; } = string.Empty;

    public DateTime OpenedAt { get; set; }

    public DateTime? ClosedAt { get; set; }

    public long OpeningCashBalancePaisa { get; set; }

    public long TotalCashSalesPaisa { get; set; }

    public long TotalCashRefundsPaisa { get; set; }

    public long ExpectedClosingBalancePaisa { get; set; }

    public long ActualClosingBalancePaisa { get; set; }

    public long DiscrepancyAmountPaisa { get; set; }

    public string Status { get; set; } = string.Empty;
}
