using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Abstractions;
using Xunit;

namespace TorreNex.Tests;

public sealed class ShiftCashSaleTests
{
    [Fact]
    public async Task Cash_sales_reach_the_shift_and_closing_counts_the_discrepancy()
    {
        await using var app = await TestApp.StartAsync();
        var shifts = app.Get<IShiftManagementService>();
        var userId = Guid.NewGuid();

        var shift = await shifts.OpenShiftAsync(userId, "Karim", 1_000m);
        await shifts.RecordCashSaleAsync(shift.Id, 35_000);
        await shifts.RecordCashSaleAsync(shift.Id, 15_050);
        await shifts.RecordCashOutAsync(userId, 5_000, "Tea and snacks");

        Assert.Equal(100_000 + 50_050 - 5_000, (await shifts.GetCurrentCashboxShiftAsync(userId))!.ExpectedClosingBalancePaisa);

        var closed = await shifts.CloseShiftAsync(shift.Id, 1_440m);
        Assert.Equal(("Closed", 50_050L, 145_050L, 144_000L, -1_050L),
            (closed.Status, closed.TotalCashSalesPaisa, closed.ExpectedClosingBalancePaisa, closed.ActualClosingBalancePaisa, closed.DiscrepancyAmountPaisa));

        // A sale recorded after closing leaves the closed totals as the Z-report printed them.
        await shifts.RecordCashSaleAsync(shift.Id, 10_000);
        await using var db = app.CreateDb();
        Assert.Equal(50_050, (await db.PosShifts.SingleAsync(x => x.Id == shift.Id)).TotalCashSalesPaisa);
        var cashbox = await db.CashboxShifts.SingleAsync(x => x.PosShiftId == shift.Id);
        Assert.Equal(("Closed", 50_050L, 5_000L, 145_050L, -1_050L),
            (cashbox.ShiftStatus, cashbox.CashInPaisa, cashbox.CashOutPaisa, cashbox.ExpectedClosingBalancePaisa, cashbox.DiscrepancyPaisa));
    }
}
