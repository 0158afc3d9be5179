/*
 * Drives the customer account service end to end, on a fresh TestApp for each test: credit sales
 * and payments move the due, the credit limit gates new credit, loyalty points are earned and
 * redeemed, and a statement PDF is read back as text. Sale amounts go in as hundredths of a taka,
 * while payments and limits are in taka, so 200_000 becomes a due of 2,000.
 */
using TorreNex.Application.Customers;
using UglyToad.PdfPig;
using Xunit;

namespace TorreNex.Tests;

public sealed class CustomerCreditTests
{
    [Fact]
    public async Task A_payment_lowers_the_due_and_one_above_the_due_is_refused()
    {
        await using var app = await TestApp.StartAsync();
        var customers = app.Get<ICustomerAccountService>();
        var customerId = await customers.CreateCustomerAsync("Rahim Uddin", "01711000000", null, null, creditLimit: 5_000m);
        var invoiceId = Guid.NewGuid();
        await customers.RecordCreditSaleAsync(customerId, invoiceId, "POS-1001", 200_000);
        // The same invoice posted again leaves the due as it was.
        await customers.RecordCreditSaleAsync(customerId, invoiceId, "POS-1001", 200_000);

        // A due of 2,000 less 500 leaves 1,500, so the next payment of 1,500.01 is one paisa over
        // and must be refused without changing the due.
        await customers.RecordPaymentAsync(new CustomerCreditPaymentRequest(customerId, 500m, DateTime.Now, "Cash", "PAY-1", ""));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            customers.RecordPaymentAsync(new CustomerCreditPaymentRequest(customerId, 1_500.01m, DateTime.Now, "Cash", "PAY-2", "")));

        Assert.Equal("Payment cannot exceed current customer due.", refused.Message);
        var customer = await customers.GetCustomerAsync(customerId);
        // Available credit is the limit less the due: 5,000 - 1,500 = 3,500. The refused payment
        // left both values untouched.
        Assert.Equal((1_500m, 3_500m), (customer.CurrentBalance, customer.AvailableCredit));
    }

    [Fact]
    public async Task The_credit_limit_refuses_a_due_beyond_it_and_a_zero_limit_refuses_nothing()
    {
        await using var app = await TestApp.StartAsync();
        var customers = app.Get<ICustomerAccountService>();
        var customerId = await customers.CreateCustomerAsync("Rahim Uddin", null, null, null, creditLimit: 1_000m);
        await customers.RecordCreditSaleAsync(customerId, Guid.NewGuid(), "POS-1001", 60_000);

        // A due of 600 plus 400 lands exactly on the 1,000 limit and passes, which a null result
        // shows; one more paisa returns a message instead.
        Assert.Null(await customers.ValidateCreditLimitAsync(customerId, 40_000));
        Assert.NotNull(await customers.ValidateCreditLimitAsync(customerId, 40_001));

        // A limit of zero switches the check off rather than allowing no credit at all.
        await customers.UpdateCreditLimitAsync(customerId, 0m);
        Assert.Null(await customers.ValidateCreditLimitAsync(customerId, 10_000_000));
    }

    [Fact]
    public async Task Loyalty_points_are_earned_once_per_invoice_and_redeemed_up_to_the_balance()
    {
        await using var app = await TestApp.StartAsync();
        var customers = app.Get<ICustomerAccountService>();
        var customerId = await customers.CreateCustomerAsync("Rahim Uddin", null, null, null);
        var invoiceId = Guid.NewGuid();

        // One point per whole 100 taka.
        Assert.Equal(2, await customers.AwardLoyaltyPointsAsync(customerId, 25_999, invoiceId, "POS-1001"));
        // The second award for the same invoice adds nothing, and the redemption of 5 is capped at
        // the 2 points held.
        Assert.Equal(0, await customers.AwardLoyaltyPointsAsync(customerId, 25_999, invoiceId, "POS-1001"));
        Assert.Equal(2, await customers.RedeemLoyaltyPointsAsync(customerId, 5, Guid.NewGuid(), "POS-1002"));

        Assert.Equal(0, (await customers.GetCustomerAsync(customerId)).LoyaltyPointsBalance);
        // Both dates are today, so the statement holds just this test's two loyalty rows, each
        // with the running points balance after it.
        var statement = await customers.BuildStatementAsync(customerId, DateTime.Today, DateTime.Today);
        Assert.Equal(new[] { ("LoyaltyEarned", 2L, 2L), ("LoyaltyRedeemed", -2L, 0L) },
            statement.Transactions.Select(x => (x.TransactionType, x.PointsDelta, x.PointsBalanceAfter)));
    }

    [Fact]
    public async Task The_statement_pdf_names_the_customer_the_transactions_and_the_closing_balance()
    {
        await using var app = await TestApp.StartAsync();
        var customers = app.Get<ICustomerAccountService>();
        var customerId = await customers.CreateCustomerAsync("Rahim Uddin", "01711000000", null, "Mirpur, Dhaka", creditLimit: 5_000m);
        await customers.RecordCreditSaleAsync(customerId, Guid.NewGuid(), "POS-1001", 200_000);
        await customers.RecordPaymentAsync(new CustomerCreditPaymentRequest(customerId, 500m, DateTime.Now, "Cash", "PAY-0001", ""));
        var path = Path.Combine(TestApp.StorageRoot, $"statement-{Guid.NewGuid():N}.pdf");

        var result = await customers.GenerateStatementPdfAsync(customerId, DateTime.Today.AddDays(-7), DateTime.Today, path);

        // Words are joined with single spaces, so a phrase such as the closing due can be matched
        // across separate PDF words.
        var text = ReadPdfText(result.OutputPath);
        Assert.Contains("Rahim Uddin", text);
        Assert.Contains("POS-1001", text);
        Assert.Contains("PAY-0001", text);
        Assert.Contains("Current due: BDT 1,500.00", text);
    }

    private static string ReadPdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Join(" ", pdf.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text));
    }
}
