/*
 * Checks cashbox shift arithmetic: the opening float plus cash in minus cash out gives the
 * expected closing balance, cash recorded for a user without an open shift is left out, and
 * closing stores the counted cash and the difference.
 */
using TorreNex.Application.Abstractions;
using Xunit;

namespace TorreNex.Tests;

public sealed class CashboxTests
{
    [Fact]
    public async Task Cash_in_and_cash_out_move_the_expected_closing_and_closing_records_the_discrepancy()
    {
        await using var app = await TestApp.StartAsync();
        var shifts = app.Get<IShiftManagementService>();
        var userId = Guid.NewGuid();
        // The opening amount is in taka as a decimal: 1,000 becomes 100,000 paisa.
        var shift = await shifts.OpenShiftAsync(userId, "Karim", 1_000m);

        await shifts.RecordCashInAsync(userId, 50_000, "Float top-up");
        await shifts.RecordCashOutAsync(userId, 20_000, "Supplier payout");
        // A cashier without an open drawer (e.g. taking a customer payment) changes nothing.
        await shifts.RecordCashInAsync(Guid.NewGuid(), 99_900, "Customer payment");

        // Expected closing: 100,000 + 50,000 - 20,000 = 130,000 paisa; the 99,900 from the other
        // user is not counted.
        Assert.Equal(130_000, (await shifts.GetCurrentCashboxShiftAsync(userId))!.ExpectedClosingBalancePaisa);

        // Counting 1,320 taka gives 132,000 paisa, so the discrepancy is 132,000 - 130,000 =
        // 2,000, positive when there is more cash than expected.
        await shifts.CloseShiftAsync(shift.Id, 1_320m);

        Assert.Null(await shifts.GetCurrentCashboxShiftAsync(userId));
        var closed = Assert.Single(await shifts.GetRecentCashboxShiftsAsync());
        Assert.Equal(("Closed", 50_000L, 20_000L, 130_000L, 132_000L, 2_000L),
            (closed.ShiftStatus, closed.CashInPaisa, closed.CashOutPaisa, closed.ExpectedClosingBalancePaisa, closed.ClosingBalancePaisa, closed.DiscrepancyPaisa));
    }
}
