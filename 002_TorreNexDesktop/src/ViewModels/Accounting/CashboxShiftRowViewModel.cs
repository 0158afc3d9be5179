/*
 * Turns a cashbox shift into a display row by converting its UTC timestamps to local time and its
 * paisa amounts into decimal currency units.
 */
using TorreNex.Domain.Commercial;

namespace TorreNex.Desktop.ViewModels.Accounting;

public sealed record CashboxShiftRowViewModel(
    Guid Id,
    Guid? PosShiftId,
    string CashierName,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    decimal OpeningBalance,
    decimal CashIn,
    decimal CashOut,
    decimal ExpectedClosing,
    decimal ClosingBalance,
    decimal Discrepancy,
    string Status)
{
    /// <summary>
    /// Dividing by 100m gives decimal results, so 12345 paisa becomes 123.45; a null ClosedAtUtc
    /// stays null through the ?. operator.
    /// </summary>
    public static CashboxShiftRowViewModel From(CashboxShift shift) => new(
        shift.Id,
        shift.PosShiftId,
        shift.CashierName,
        shift.OpenedAtUtc.ToLocalTime(),
        shift.ClosedAtUtc?.ToLocalTime(),
        shift.OpeningBalancePaisa / 100m,
        shift.CashInPaisa / 100m,
        shift.CashOutPaisa / 100m,
        shift.ExpectedClosingBalancePaisa / 100m,
        shift.ClosingBalancePaisa / 100m,
        shift.DiscrepancyPaisa / 100m,
        shift.ShiftStatus);
}
