using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Customers;
using TorreNex.Application.Sync;
using Xunit;
using static TorreNex.Tests.SalesInventorySeed;

namespace TorreNex.Tests;

public sealed class SalesTests
{
    [Fact]
    public async Task A_cash_sale_posts_invoice_stock_payment_and_one_balanced_journal_with_cost_of_goods()
    {
        await using var app = await TestApp.StartAsync();
        await SeedPharmacyAsync(app);
        var napa = await ProductAsync(app, NapaSku);

        var result = await app.Get<ISalesSyncService>().PostPosSaleAsync(Sale(napa, 3m, 15m));

        Assert.True(result.Accepted, result.Message);
        Assert.Equal(17m, await StockAsync(app, napa.Id));
        await using var db = app.CreateDb();
        var invoice = await db.SalesInvoices.Include(x => x.Lines).SingleAsync();
        Assert.Equal(result.InvoiceNo, invoice.InvoiceNo);
        Assert.Equal(4500, invoice.NetAmountPaisa);
        var line = Assert.Single(invoice.Lines);
        Assert.Equal(3_000_000, line.QuantityMicroUnits);
        var payment = await db.Payments.SingleAsync(x => x.SourceDocumentId == invoice.Id);
        Assert.Equal(("Cash", 4500L), (payment.Method, payment.AmountPaisa));

        var journal = await db.JournalEntries.Include(x => x.Lines).ThenInclude(x => x.LedgerAccount)
            .SingleAsync(x => x.SourceDocumentId == invoice.Id);
        Assert.Equal(journal.Lines.Sum(x => x.DebitPaisa), journal.Lines.Sum(x => x.CreditPaisa));
        // Demo stock costs 80% of retail: 3 x 12.00, as the product's cost and MRP attributes say.
        Assert.Equal("""{"cost":12,"mrp":15,"reorderLevel":5}""", napa.DynamicAttributesJson);
        Assert.Equal(3600, journal.Lines.Single(x => x.LedgerAccount.Code == "5000").DebitPaisa);
        Assert.Equal(3600, journal.Lines.Single(x => x.LedgerAccount.Code == "1200").CreditPaisa);
        Assert.Equal(4500, journal.Lines.Single(x => x.LedgerAccount.Code == "4000").CreditPaisa);
    }

    [Fact]
    public async Task A_credit_sale_needs_a_customer_within_the_limit_and_raises_due_and_loyalty_points()
    {
        await using var app = await TestApp.StartAsync();
        await SeedPharmacyAsync(app);
        var napa = await ProductAsync(app, NapaSku);
        var sales = app.Get<ISalesSyncService>();
        var customers = app.Get<ICustomerAccountService>();
        var customerId = await customers.CreateCustomerAsync("Rahim Store", "01700000000", null, null, 200m);

        var walkIn = await sales.PostPosSaleAsync(Sale(napa, 2m, 15m, "Credit"));
        var aboveLimit = await sales.PostPosSaleAsync(Sale(napa, 15m, 15m, "Credit", customerId));
        var withinLimit = await sales.PostPosSaleAsync(Sale(napa, 10m, 15m, "Credit", customerId));

        Assert.Equal((false, "Credit sale requires a customer account."), (walkIn.Accepted, walkIn.Message));
        Assert.False(aboveLimit.Accepted);
        Assert.Contains("exceeds credit limit", aboveLimit.Message);
        Assert.True(withinLimit.Accepted, withinLimit.Message);
        var customer = await customers.GetCustomerAsync(customerId);
        Assert.Equal(150m, customer!.CurrentBalance);
        Assert.Equal(1, customer.LoyaltyPointsBalance);
        await using var db = app.CreateDb();
        Assert.False(await db.Payments.AnyAsync());
        Assert.Equal(10m, await StockAsync(app, napa.Id));
    }

    [Fact]
    public async Task An_unbalanced_split_an_empty_cart_and_a_quantity_above_stock_are_refused()
    {
        await using var app = await TestApp.StartAsync();
        await SeedPharmacyAsync(app);
        var napa = await ProductAsync(app, NapaSku);
        var sales = app.Get<ISalesSyncService>();

        var split = await sales.PostPosSaleAsync(Sale(napa, 3m, 15m, "Split", payments: [new("Cash", 20m), new("Card", 20m)]));
        var empty = await sales.PostPosSaleAsync(Sale(napa, 1m, 15m) with { Lines = [] });
        var aboveStock = await sales.PostPosSaleAsync(Sale(napa, 21m, 15m));

        Assert.Equal((false, "Payment total must equal the invoice payable total."), (split.Accepted, split.Message));
        Assert.Equal((false, "Sale rejected because the cart is empty."), (empty.Accepted, empty.Message));
        Assert.Equal((false, "Napa Extend 665mg has insufficient stock on the master register."), (aboveStock.Accepted, aboveStock.Message));
        await using var db = app.CreateDb();
        Assert.False(await db.SalesInvoices.AnyAsync());
        Assert.Equal(20m, await StockAsync(app, napa.Id));
    }
}
