/*
 * Records an expense through the accounting service and reads the journal back from the database,
 * checking that one balanced two-line entry results and that a zero amount is refused.
 */
using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Accounting;
using Xunit;

namespace TorreNex.Tests;

public sealed class ExpenseTests
{
    [Fact]
    public async Task An_expense_posts_one_balanced_entry_on_the_expense_and_payment_accounts()
    {
        await using var app = await TestApp.StartAsync();
        var accounting = app.Get<IAccountingService>();

        await accounting.RecordExpenseAsync(new ExpenseRecordRequest(DateTime.UtcNow, "Utilities", 250_000, "Mobile Banking", "May electricity"));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            accounting.RecordExpenseAsync(new ExpenseRecordRequest(DateTime.UtcNow, "Rent", 0, "Cash", null)));

        await using var db = app.CreateDb();
        // Single also proves that the refused zero-amount expense wrote nothing. The lines are
        // ordered by account code, so the payment side 1020 is credited and the expense side 6300
        // is debited with the same 250,000.
        var entry = Assert.Single(await db.JournalEntries.Include(x => x.Lines).ThenInclude(x => x.LedgerAccount).ToListAsync());
        Assert.Equal("OperationalExpense", entry.SourceDocumentType);
        Assert.Equal(
            new[] { ("1020", 0L, 250_000L), ("6300", 250_000L, 0L) },
            entry.Lines.Select(x => (x.LedgerAccount.Code, x.DebitPaisa, x.CreditPaisa)).OrderBy(x => x.Code));
    }
}
