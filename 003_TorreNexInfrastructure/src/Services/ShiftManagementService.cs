/*
 * Tracks a cashier's till session as two linked rows: a PosShift with sales and refund totals and
 * the closing figures, and a CashboxShift with the drawer's cash in and cash out. OpenShiftAsync
 * creates both rows, or backfills the cashbox row for a shift that is already open. The Record
 * methods add money movements while a shift is open, and CloseShiftAsync computes the expected
 * balance and the discrepancy against the counted cash. Each method creates and disposes its own
 * AppDbContext, so no tracked entities carry over between calls. State is the literal strings
 * "Open" and "Closed", and money is held as long paisa.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Domain.Commercial;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Infrastructure.Services;

public sealed partial class ShiftManagementService : IShiftManagementService
{
    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;

    public ShiftManagementService(IDbContextFactory<AppDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// If the user already has an open shift, it is returned instead of opening a second one;
    /// cashierName is then ignored, and openingCashBdt is used only if a cashbox row must be
    /// backfilled.
    /// </summary>
    public async Task<PosShift> OpenShiftAsync(Guid userId, string cashierName, decimal openingCashBdt, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var existingShift = await db.PosShifts.FirstOrDefaultAsync(x => x.UserId == userId && x.Status == "Open", cancellationToken);
        if (existingShift is not null)
        {
            await EnsureCashboxShiftAsync(db, existingShift, openingCashBdt, cancellationToken);
            return existingShift;
        }

        var shift = new PosShift
        {
            UserId = userId,
            CashierName = cashierName,
            OpenedAt = DateTime.UtcNow,
            OpeningCashBalancePaisa = ToPaisa(openingCashBdt),
            Status = "Open"
        };

        db.PosShifts.Add(shift);
        // Shift.Id is read before SaveChanges, so EF must generate it on Add; a
        // store-generated key would leave PosShiftId unset here. Both rows go out in one
        // SaveChanges.
        db.CashboxShifts.Add(new CashboxShift
        {
            UserId = userId,
            PosShiftId = shift.Id,
            CashierName = cashierName,
            OpenedAtUtc = shift.OpenedAt,
            OpeningBalancePaisa = shift.OpeningCashBalancePaisa,
            ExpectedClosingBalancePaisa = shift.OpeningCashBalancePaisa,
            ShiftStatus = "Open"
        });
        await db.SaveChangesAsync(cancellationToken);

        return shift;
    }

    /// <summary>
    /// An unknown id throws. Closing a shift that is already closed returns it unchanged, so a
    /// repeat call writes nothing.
    /// </summary>
    public async Task<PosShift> CloseShiftAsync(Guid shiftId, decimal actualClosingCashBdt, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        var shift = await db.PosShifts.FindAsync([shiftId], cancellationToken)
            ?? throw new InvalidOperationException("Shift not found.");

        if (shift.Status == "Closed")
        {
            return shift;
        }

        var cashboxShift = await db.CashboxShifts.FirstOrDefaultAsync(x => x.PosShiftId == shift.Id && x.ShiftStatus == "Open", cancellationToken);
        // Cash in is raised to at least the shift's cash sales, so sales recorded before the
        // cashbox row existed still count. For example, CashIn 5000 with TotalCashSales 8000
        // becomes 8000, while 9000 (sales plus a manual cash-in) stays 9000.
        if (cashboxShift is not null && cashboxShift.CashInPaisa < shift.TotalCashSalesPaisa)
        {
            cashboxShift.CashInPaisa = shift.TotalCashSalesPaisa;
        }

        // Without a cashbox row, the expected balance is opening plus cash sales minus cash
        // refunds. With a cashbox row, it is opening plus cash in minus cash out, e.g. 50000 +
        // 12000 − 3000 = 59000 paisa.
        var expectedClosingBalancePaisa = cashboxShift is null
            ? shift.OpeningCashBalancePaisa + shift.TotalCashSalesPaisa - shift.TotalCashRefundsPaisa
            : cashboxShift.OpeningBalancePaisa + cashboxShift.CashInPaisa - cashboxShift.CashOutPaisa;

        shift.ClosedAt = DateTime.UtcNow;
        shift.ActualClosingBalancePaisa = ToPaisa(actualClosingCashBdt);
        shift.ExpectedClosingBalancePaisa = expectedClosingBalancePaisa;
        // The discrepancy is counted minus expected: counting 58500 against 59000 gives −500, so a
        // negative value means less cash than expected.
        shift.DiscrepancyAmountPaisa = shift.ActualClosingBalancePaisa - shift.ExpectedClosingBalancePaisa;
        shift.Status = "Closed";
        if (cashboxShift is not null)
        {
            cashboxShift.ClosedAtUtc = shift.ClosedAt;
            cashboxShift.ClosingBalancePaisa = shift.ActualClosingBalancePaisa;
            cashboxShift.ExpectedClosingBalancePaisa = expectedClosingBalancePaisa;
            cashboxShift.DiscrepancyPaisa = cashboxShift.ClosingBalancePaisa - cashboxShift.ExpectedClosingBalancePaisa;
            cashboxShift.ShiftStatus = "Closed";
        }

        // Both rows go out in one SaveChanges, so they are written together or not at all.
        await db.SaveChangesAsync(cancellationToken);
        return shift;
    }

    public async Task<PosShift?> GetCurrentOpenShiftAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await db.PosShifts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UserId == userId && x.Status == "Open", cancellationToken);
    }

    /// <summary>
    /// Picks the newest open cashbox row for the user by OpenedAtUtc, in case more than one is
    /// open.
    /// </summary>
    public async Task<CashboxShift?> GetCurrentCashboxShiftAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await db.CashboxShifts.AsNoTracking()
            .OrderByDescending(x => x.OpenedAtUtc)
            .FirstOrDefaultAsync(x => x.UserId == userId && x.ShiftStatus == "Open", cancellationToken);
    }

    public async Task<IReadOnlyList<CashboxShift>> GetRecentCashboxShiftsAsync(int take = 20, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Covers all users, newest first. take is clamped to 1–100, so 0 yields one row and 500
        // yields 100.
        return await db.CashboxShifts.AsNoTracking()
            .OrderByDescending(x => x.OpenedAtUtc)
            .Take(Math.Clamp(take, 1, 100))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Adds the sale to the shift total and to its linked cashbox row, then recomputes the
    /// cashbox's expected balance. Amounts of zero or less and unknown ids change nothing.
    /// </summary>
    public async Task RecordCashSaleAsync(Guid shiftId, long amountPaisa, CancellationToken cancellationToken = default)
    {
        if (amountPaisa <= 0)
        {
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var shift = await db.PosShifts.FindAsync([shiftId], cancellationToken);
        // A closed shift keeps the totals its Z-report was printed with.
        if (shift is null || shift.Status != "Open")
        {
            return;
        }

        shift.TotalCashSalesPaisa += amountPaisa;
        // Here the cashbox row is matched by PosShiftId, whereas cash in and cash out match it by
        // user.
        var cashboxShift = await db.CashboxShifts.FirstOrDefaultAsync(x => x.PosShiftId == shift.Id && x.ShiftStatus == "Open", cancellationToken);
        if (cashboxShift is not null)
        {
            cashboxShift.CashInPaisa += amountPaisa;
            cashboxShift.ExpectedClosingBalancePaisa = cashboxShift.OpeningBalancePaisa + cashboxShift.CashInPaisa - cashboxShift.CashOutPaisa;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Adds to CashOutPaisa on the user's newest open cashbox row and leaves the PosShift totals
    /// untouched. Nothing happens when the amount is not positive or no cashbox row is open.
    /// </summary>
    public async Task RecordCashOutAsync(Guid userId, long amountPaisa, string reason, CancellationToken cancellationToken = default)
    {
        if (amountPaisa <= 0)
        {
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var cashboxShift = await db.CashboxShifts
            .OrderByDescending(x => x.OpenedAtUtc)
            .FirstOrDefaultAsync(x => x.UserId == userId && x.ShiftStatus == "Open", cancellationToken);

        if (cashboxShift is null)
        {
            return;
        }

        cashboxShift.CashOutPaisa += amountPaisa;
        cashboxShift.ExpectedClosingBalancePaisa = cashboxShift.OpeningBalancePaisa + cashboxShift.CashInPaisa - cashboxShift.CashOutPaisa;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Works like RecordCashOutAsync but adds to CashInPaisa, so manual cash-in and cash sales
    /// share one counter.
    /// </summary>
    public async Task RecordCashInAsync(Guid userId, long amountPaisa, string reason, CancellationToken cancellationToken = default)
    {
        if (amountPaisa <= 0)
        {
            return;
        }

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var cashboxShift = await db.CashboxShifts
            .OrderByDescending(x => x.OpenedAtUtc)
            .FirstOrDefaultAsync(x => x.UserId == userId && x.ShiftStatus == "Open", cancellationToken);

        if (cashboxShift is null)
        {
            return;
        }

        cashboxShift.CashInPaisa += amountPaisa;
        cashboxShift.ExpectedClosingBalancePaisa = cashboxShift.OpeningBalancePaisa + cashboxShift.CashInPaisa - cashboxShift.CashOutPaisa;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Scales taka by 100 and rounds half away from zero: 12.345 becomes 1234.5 and then 1235, and
    /// −0.005 becomes −1. decimal.ToInt64 throws OverflowException outside the long range.
    /// </summary>
    private static long ToPaisa(decimal amount)
    {
        return decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Saves a cashbox row at once for an open shift that has none. The shift's opening balance is
    /// used when it is positive, otherwise openingCashBdt is. Cash in starts at the shift's
    /// existing cash sales, so the expected balance matches, e.g. 20000 + 7000 = 27000.
    /// </summary>
    private static async Task EnsureCashboxShiftAsync(AppDbContext db, PosShift shift, decimal openingCashBdt, CancellationToken cancellationToken)
    {
        var cashboxShift = await db.CashboxShifts.AnyAsync(x => x.PosShiftId == shift.Id && x.ShiftStatus == "Open", cancellationToken);
        if (cashboxShift)
        {
            return;
        }

        var openingBalancePaisa = shift.OpeningCashBalancePaisa > 0 ? shift.OpeningCashBalancePaisa : ToPaisa(openingCashBdt);
        db.CashboxShifts.Add(new CashboxShift
        {
            UserId = shift.UserId,
            PosShiftId = shift.Id,
            CashierName = shift.CashierName,
            OpenedAtUtc = shift.OpenedAt,
            OpeningBalancePaisa = openingBalancePaisa,
            CashInPaisa = shift.TotalCashSalesPaisa,
            CashOutPaisa = 0,
            ExpectedClosingBalancePaisa = openingBalancePaisa + shift.TotalCashSalesPaisa,
            ShiftStatus = "Open"
        });
        await db.SaveChangesAsync(cancellationToken);
    }
}
