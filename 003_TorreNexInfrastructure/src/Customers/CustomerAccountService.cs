/*
 * Manages customer credit accounts: creating and searching customers, posting credit sales and
 * payments against a running due balance, awarding and redeeming loyalty points, and producing
 * date-ranged statements that can be rendered to PDF. Money arrives as decimal amounts and is
 * stored as whole hundredths in long "Paisa" fields, converted with ToPaisa and divided by 100m on
 * the way out. Each balance change also appends a CustomerTransaction carrying the balance and
 * points after the change, and both are saved in one SaveChangesAsync call. Credit sales and
 * loyalty awards check for an existing transaction for the same invoice first, so repeating a call
 * does not post twice.
 */
using TorreNex.Application.Customers;
using TorreNex.Application.Printing;
using TorreNex.Domain.Commercial;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Infrastructure.Customers;

public sealed class CustomerAccountService : ICustomerAccountService
{
    /// <summary>
    /// Every method opens its own context from this factory and disposes it on return, so no
    /// tracked entity is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> dbContextFactory;
    private readonly IPrintingService printingService;

    public CustomerAccountService(IDbContextFactory<AppDbContext> dbContextFactory, IPrintingService printingService)
    {
        this.dbContextFactory = dbContextFactory;
        this.printingService = printingService;
    }

    public async Task<Guid> CreateCustomerAsync(
        string name,
        string? phone,
        string? email,
        string? address,
        decimal creditLimit = 0,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Due balance and loyalty points start at zero. The name must be non-null because it is
        // trimmed unconditionally, while the optional fields stay null when null.
        Customer customer = new()
        {
            Id = Guid.NewGuid(),
            Name = name.Trim(),
            Phone = phone?.Trim(),
            Email = email?.Trim(),
            Address = address?.Trim(),
            CreditLimitPaisa = ToPaisa(creditLimit),
            CurrentBalancePaisa = 0,
            LoyaltyPointsBalance = 0,
            CreatedAtUtc = DateTime.UtcNow
        };
        db.Customers.Add(customer);
        await db.SaveChangesAsync(cancellationToken);
        return customer.Id;
    }

    public async Task<IReadOnlyList<CustomerAccountSummaryDto>> SearchCustomersAsync(
        string? search,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<Customer> query = db.Customers.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            string pattern = $"%{search.Trim()}%";
            // The null check on Phone keeps customers without a phone from being matched through
            // that column; they can still match on Name.
            query = query.Where(x =>
                EF.Functions.Like(x.Name, pattern) ||
                (x.Phone != null && EF.Functions.Like(x.Phone, pattern)));
        }

        // The requested take is clamped to between 1 and 500, so 0 returns one row and 1000
        // returns 500.
        return await query
            .OrderBy(x => x.Name)
            .Take(Math.Clamp(take, 1, 500))
            .Select(x => ToSummary(x))
            .ToListAsync(cancellationToken);
    }

    public async Task<CustomerAccountSummaryDto?> GetCustomerAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Returns null rather than throwing when no customer has this id.
        return await db.Customers
            .AsNoTracking()
            .Where(x => x.Id == customerId)
            .Select(x => ToSummary(x))
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Returns a message when the sale should be refused and null when it may proceed; a missing
    /// customer also produces a message rather than an exception.
    /// </summary>
    public async Task<string?> ValidateCreditLimitAsync(Guid customerId, long additionalCreditPaisa, CancellationToken cancellationToken = default)
    {
        CustomerAccountSummaryDto? customer = await GetCustomerAsync(customerId, cancellationToken);
        if (customer is null)
        {
            return "Customer account was not found.";
        }

        // Example: a current balance of 900.00 plus additionalCreditPaisa 15000 (150.00) gives a
        // projected due of 1050.00, which exceeds a limit of 1000.00.
        decimal projectedDue = customer.CurrentBalance + additionalCreditPaisa / 100m;
        // A credit limit of zero disables the check, so any projected due passes.
        return customer.CreditLimit > 0m && projectedDue > customer.CreditLimit
            ? $"{customer.Name} exceeds credit limit. Limit: {customer.CreditLimit:N2}, projected due: {projectedDue:N2}."
            : null;
    }

    public async Task RecordCreditSaleAsync(
        Guid customerId,
        Guid salesInvoiceId,
        string invoiceNo,
        long amountPaisa,
        CancellationToken cancellationToken = default)
    {
        // Zero or negative amounts are ignored without error.
        if (amountPaisa <= 0)
        {
            return;
        }

        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The check is keyed on the invoice id alone, so a second call for the same invoice
        // returns without changing the balance.
        bool alreadyPosted = await db.CustomerTransactions
            .AnyAsync(
                x => x.SourceDocumentType == "SalesInvoice" &&
                     x.SourceDocumentId == salesInvoiceId &&
                     x.TransactionType == "CreditSale",
                cancellationToken);
        if (alreadyPosted)
        {
            return;
        }

        // FirstAsync throws InvalidOperationException when the customer id does not exist.
        Customer customer = await db.Customers.FirstAsync(x => x.Id == customerId, cancellationToken);
        // The balance is raised before the transaction is built, so BalanceAfterPaisa records the
        // new due.
        customer.CurrentBalancePaisa += amountPaisa;
        db.CustomerTransactions.Add(new CustomerTransaction
        {
            CustomerId = customer.Id,
            OccurredAtUtc = DateTime.UtcNow,
            TransactionType = "CreditSale",
            ReferenceNo = invoiceNo,
            SourceDocumentType = "SalesInvoice",
            SourceDocumentId = salesInvoiceId,
            DebitPaisa = amountPaisa,
            CreditPaisa = 0,
            BalanceAfterPaisa = customer.CurrentBalancePaisa,
            PointsBalanceAfter = customer.LoyaltyPointsBalance,
            Notes = "Credit sale posted by TORRENEX."
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task RecordPaymentAsync(CustomerCreditPaymentRequest request, CancellationToken cancellationToken = default)
    {
        // The amount is converted before the check, so an input such as 0.004 rounds to 0 paisa
        // and is rejected.
        long amountPaisa = ToPaisa(request.Amount);
        if (amountPaisa <= 0)
        {
            throw new InvalidOperationException("Payment amount must be greater than zero.");
        }

        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        Customer customer = await db.Customers.FirstOrDefaultAsync(x => x.Id == request.CustomerId, cancellationToken)
            ?? throw new InvalidOperationException("Customer account was not found.");
        // A payment is accepted only while there is a positive due, and it may not exceed that
        // due. With a due of 50000 paisa, a payment of 600.00 (60000) throws, so the balance never
        // goes negative through this method.
        if (customer.CurrentBalancePaisa <= 0)
        {
            throw new InvalidOperationException("This customer has no baki due.");
        }

        if (amountPaisa > customer.CurrentBalancePaisa)
        {
            throw new InvalidOperationException("Payment cannot exceed current customer due.");
        }

        customer.CurrentBalancePaisa -= amountPaisa;
        db.CustomerTransactions.Add(new CustomerTransaction
        {
            CustomerId = customer.Id,
            OccurredAtUtc = request.PaidAt.ToUniversalTime(),
            TransactionType = "Payment",
            ReferenceNo = string.IsNullOrWhiteSpace(request.ReferenceNo)
                ? $"PAY-{DateTime.Now:yyyyMMddHHmmss}"
                : request.ReferenceNo.Trim(),
            SourceDocumentType = "CustomerPayment",
            CreditPaisa = amountPaisa,
            BalanceAfterPaisa = customer.CurrentBalancePaisa,
            PointsBalanceAfter = customer.LoyaltyPointsBalance,
            Notes = (request.PaymentMethod + ": " + request.Notes).Trim(' ', ':')
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateCreditLimitAsync(Guid customerId, decimal creditLimit, CancellationToken cancellationToken = default)
    {
        if (creditLimit < 0)
        {
            throw new InvalidOperationException("Credit limit cannot be negative.");
        }

        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        Customer customer = await db.Customers.FirstAsync(x => x.Id == customerId, cancellationToken);
        // The new limit replaces the old one even if it is below the current due; that only
        // affects later ValidateCreditLimitAsync results.
        customer.CreditLimitPaisa = ToPaisa(creditLimit);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<long> RedeemLoyaltyPointsAsync(
        Guid customerId,
        long pointsToRedeem,
        Guid? sourceDocumentId,
        string referenceNo,
        CancellationToken cancellationToken = default)
    {
        if (pointsToRedeem <= 0)
        {
            return 0;
        }

        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        Customer customer = await db.Customers.FirstAsync(x => x.Id == customerId, cancellationToken);
        // Redemption is capped at the available points: asking for 500 with 320 on hand redeems
        // 320, and the caller receives the amount actually redeemed.
        long redeemed = Math.Min(pointsToRedeem, customer.LoyaltyPointsBalance);
        if (redeemed <= 0)
        {
            return 0;
        }

        customer.LoyaltyPointsBalance -= redeemed;
        db.CustomerTransactions.Add(new CustomerTransaction
        {
            CustomerId = customer.Id,
            OccurredAtUtc = DateTime.UtcNow,
            TransactionType = "LoyaltyRedeemed",
            ReferenceNo = referenceNo,
            SourceDocumentType = "SalesInvoice",
            SourceDocumentId = sourceDocumentId,
            BalanceAfterPaisa = customer.CurrentBalancePaisa,
            PointsDelta = -redeemed,
            PointsBalanceAfter = customer.LoyaltyPointsBalance,
            Notes = "Loyalty points redeemed as POS discount."
        });
        await db.SaveChangesAsync(cancellationToken);
        return redeemed;
    }

    public async Task<long> AwardLoyaltyPointsAsync(
        Guid customerId,
        long saleAmountPaisa,
        Guid? sourceDocumentId,
        string referenceNo,
        CancellationToken cancellationToken = default)
    {
        // One point per 10000 paisa, using integer division: 25999 paisa earns 2 points and 9999
        // earns none. Negative amounts also yield zero through Math.Max, so no context is opened.
        long points = Math.Max(0, saleAmountPaisa / 10000);
        if (points <= 0)
        {
            return 0;
        }

        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Unlike the credit-sale check, this lookup also filters on the customer, so the same
        // invoice id can award points to different customers.
        bool alreadyAwarded = await db.CustomerTransactions
            .AnyAsync(
                x => x.CustomerId == customerId &&
                     x.SourceDocumentType == "SalesInvoice" &&
                     x.SourceDocumentId == sourceDocumentId &&
                     x.TransactionType == "LoyaltyEarned",
                cancellationToken);
        if (alreadyAwarded)
        {
            return 0;
        }

        Customer customer = await db.Customers.FirstAsync(x => x.Id == customerId, cancellationToken);
        customer.LoyaltyPointsBalance += points;
        db.CustomerTransactions.Add(new CustomerTransaction
        {
            CustomerId = customer.Id,
            OccurredAtUtc = DateTime.UtcNow,
            TransactionType = "LoyaltyEarned",
            ReferenceNo = referenceNo,
            SourceDocumentType = "SalesInvoice",
            SourceDocumentId = sourceDocumentId,
            BalanceAfterPaisa = customer.CurrentBalancePaisa,
            PointsDelta = points,
            PointsBalanceAfter = customer.LoyaltyPointsBalance,
            Notes = "1 loyalty point per 100 Taka net sale."
        });
        await db.SaveChangesAsync(cancellationToken);
        return points;
    }

    public async Task<CustomerStatementDto> BuildStatementAsync(
        Guid customerId,
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        CustomerAccountSummaryDto customer = await db.Customers
                .AsNoTracking()
                .Where(x => x.Id == customerId)
                .Select(x => ToSummary(x))
                .FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException("Customer account was not found.");

        // The range is inclusive of both whole days: the start is midnight of fromDate and the end
        // is the last tick of toDate. Both are converted to UTC to match OccurredAtUtc.
        DateTime fromUtc = fromDate.Date.ToUniversalTime();
        DateTime toUtc = toDate.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
        List<CustomerTransactionDto> transactions = await db.CustomerTransactions
            .AsNoTracking()
            .Where(x => x.CustomerId == customerId && x.OccurredAtUtc >= fromUtc && x.OccurredAtUtc <= toUtc)
            .OrderBy(x => x.OccurredAtUtc)
            .Select(x => new CustomerTransactionDto(
                x.OccurredAtUtc.ToLocalTime(),
                x.TransactionType,
                x.ReferenceNo,
                x.DebitPaisa / 100m,
                x.CreditPaisa / 100m,
                x.BalanceAfterPaisa / 100m,
                x.PointsDelta,
                x.PointsBalanceAfter,
                x.Notes))
            .ToListAsync(cancellationToken);

        // Only the date parts of the requested bounds are returned, matching the filter above.
        return new CustomerStatementDto(customer, fromDate.Date, toDate.Date, transactions);
    }

    public async Task<PrintedDocumentResult> GenerateStatementPdfAsync(
        Guid customerId,
        DateTime fromDate,
        DateTime toDate,
        string? targetFilePath = null,
        CancellationToken cancellationToken = default)
    {
        // The statement is loaded first with its own context; a second context is then opened only
        // to read the business profile.
        CustomerStatementDto statement = await BuildStatementAsync(customerId, fromDate, toDate, cancellationToken);
        await using AppDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        // Takes the most recently created profile. When none exists, a fixed business name is used
        // and the address and phone are null.
        Domain.Configuration.BusinessProfile? business = await db.BusinessProfiles
            .AsNoTracking()
            .OrderBy(x => x.CreatedAtUtc)
            .LastOrDefaultAsync(cancellationToken);
        CustomerStatementDocument document = new(
            business?.BusinessName ?? "TORRENEX",
            business?.Address,
            business?.Phone,
            statement.Customer,
            statement.FromDate,
            statement.ToDate,
            statement.Transactions);
        return await printingService.GenerateCustomerStatementPdfAsync(document, targetFilePath, cancellationToken);
    }

    /// <summary>
    /// Available credit is the limit minus the due, floored at zero: a limit of 100000 paisa with a
    /// due of 120000 shows 0.00 available, not -200.00.
    /// </summary>
    private static CustomerAccountSummaryDto ToSummary(Customer customer) =>
        new(
            customer.Id,
            customer.Name,
            customer.Phone,
            customer.Address,
            customer.CreditLimitPaisa / 100m,
            customer.CurrentBalancePaisa / 100m,
            Math.Max(0, customer.CreditLimitPaisa - customer.CurrentBalancePaisa) / 100m,
            customer.LoyaltyPointsBalance);

    /// <summary>
    /// Rounds to whole paisa with midpoints away from zero: 12.345 becomes 1235, and -0.005 becomes
    /// -1. decimal.ToInt64 throws OverflowException if the result falls outside the long range.
    /// </summary>
    private static long ToPaisa(decimal amount) =>
        decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));
}
