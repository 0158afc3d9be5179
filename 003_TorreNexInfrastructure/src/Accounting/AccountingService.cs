/*
 * Turns sales invoices, purchase invoices and operating expenses into double-entry journal
 * entries, with amounts held in paisa as long values. Each public method opens its own short-lived
 * context from the factory and first seeds any missing system ledger accounts. It then loads those
 * accounts into a code-keyed dictionary that AddLine uses to attach lines. Invoice postings first
 * look for an existing entry with the same source document type and id, and stop if they find one.
 * Every entry passes EnsureBalanced before it is added and saved in a single SaveChangesAsync
 * call.
 */
using TorreNex.Application.Accounting;
using TorreNex.Domain.Accounting;
using TorreNex.Domain.Commercial;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Infrastructure.Accounting;

public sealed class AccountingService(IDbContextFactory<AppDbContext> dbContextFactory) : IAccountingService
{
    /// <summary>
    /// Public entry point for seeding; it wraps the context-taking overload with a fresh context
    /// that is disposed when the call ends.
    /// </summary>
    public async Task EnsureSystemAccountsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await EnsureSystemAccountsAsync(db, cancellationToken);
    }

    /// <summary>
    /// Debits what was collected and what is still owed, and credits revenue and VAT. When a cost
    /// is given, it also moves that cost from inventory to cost of goods sold.
    /// </summary>
    public async Task PostSalesInvoiceAsync(Guid salesInvoiceId, long costOfGoodsSoldPaisa, CancellationToken cancellationToken = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await EnsureSystemAccountsAsync(db, cancellationToken);

        // Matching on the SalesInvoice type string and the invoice id makes a repeat call return
        // without writing anything.
        var exists = await db.JournalEntries.AnyAsync(
            x => x.SourceDocumentType == "SalesInvoice" && x.SourceDocumentId == salesInvoiceId,
            cancellationToken);
        if (exists)
        {
            return;
        }

        var invoice = await db.SalesInvoices
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == salesInvoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Cannot post accounting journal because the sales invoice was not found.");

        var payments = await db.Payments
            .AsNoTracking()
            .Where(x => x.SourceDocumentType == "SalesInvoice" && x.SourceDocumentId == salesInvoiceId)
            .ToListAsync(cancellationToken);

        var accounts = await LoadAccountsByCodeAsync(db, cancellationToken);
        var entry = new JournalEntry
        {
            EntryDateUtc = invoice.InvoiceDateUtc,
            VoucherNo = CreateVoucherNo(invoice.InvoiceType),
            Narration = $"Auto-posted sales invoice {invoice.InvoiceNo}",
            SourceDocumentType = "SalesInvoice",
            SourceDocumentId = invoice.Id
        };

        long paymentTotal = 0L;
        // Each payment becomes its own debit line on the asset account its method resolves to; a
        // zero-amount payment would give a line with neither side positive, which EnsureBalanced
        // rejects.
        foreach (var payment in payments)
        {
            var paymentAccountCode = SystemAccountCodes.ResolvePaymentAssetAccount(payment.Method, true);
            AddLine(entry, accounts, paymentAccountCode, debitPaisa: payment.AmountPaisa, creditPaisa: 0);
            paymentTotal += payment.AmountPaisa;
        }

        // Example: net 11500, tax 1500 and one 5000 cash payment give debits of 5000 plus 6500
        // receivable, and credits of 10000 revenue plus 1500 VAT, both 11500. If payments exceed
        // the net amount, no receivable line is added, debits then exceed credits and
        // EnsureBalanced throws.
        var remainingReceivable = invoice.NetAmountPaisa - paymentTotal;
        if (remainingReceivable > 0)
        {
            AddLine(entry, accounts, "1100", debitPaisa: remainingReceivable, creditPaisa: 0);
        }

        // Revenue is the net amount less tax, clamped at zero; when it comes out zero, the 4000
        // line has no positive side and EnsureBalanced rejects it.
        var salesTaxableAmount = Math.Max(0L, invoice.NetAmountPaisa - invoice.TaxPaisa);
        AddLine(entry, accounts, "4000", debitPaisa: 0, creditPaisa: salesTaxableAmount);

        if (invoice.TaxPaisa > 0)
        {
            AddLine(entry, accounts, "2000", debitPaisa: 0, creditPaisa: invoice.TaxPaisa);
        }

        // The cost pair debits 5000 and credits 1200 for the same amount, so it never changes the
        // balance; a zero or negative cost adds nothing.
        if (costOfGoodsSoldPaisa > 0)
        {
            AddLine(entry, accounts, "5000", debitPaisa: costOfGoodsSoldPaisa, creditPaisa: 0);
            AddLine(entry, accounts, "1200", debitPaisa: 0, creditPaisa: costOfGoodsSoldPaisa);
        }

        EnsureBalanced(entry);
        db.JournalEntries.Add(entry);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Debits inventory for the full net amount, credits each payment's asset account, and credits
    /// accounts payable for whatever is left unpaid.
    /// </summary>
    public async Task PostPurchaseInvoiceAsync(Guid purchaseInvoiceId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await EnsureSystemAccountsAsync(db, cancellationToken);

        var exists = await db.JournalEntries.AnyAsync(
            x => x.SourceDocumentType == "PurchaseInvoice" && x.SourceDocumentId == purchaseInvoiceId,
            cancellationToken);
        if (exists)
        {
            return;
        }

        var invoice = await db.PurchaseInvoices
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == purchaseInvoiceId, cancellationToken)
            ?? throw new InvalidOperationException("Cannot post accounting journal because the purchase invoice was not found.");

        var payments = await db.Payments
            .AsNoTracking()
            .Where(x => x.SourceDocumentType == "PurchaseInvoice" && x.SourceDocumentId == purchaseInvoiceId)
            .ToListAsync(cancellationToken);

        var accounts = await LoadAccountsByCodeAsync(db, cancellationToken);
        var entry = new JournalEntry
        {
            EntryDateUtc = invoice.InvoiceDateUtc,
            VoucherNo = CreateVoucherNo("PUR"),
            Narration = $"Auto-posted purchase invoice {invoice.InvoiceNo}",
            SourceDocumentType = "PurchaseInvoice",
            SourceDocumentId = invoice.Id
        };

        // Example: net 10000 with one 4000 payment gives a 10000 debit here against credits of
        // 4000 on the payment account and 6000 on 2100.
        AddLine(entry, accounts, "1200", debitPaisa: invoice.NetAmountPaisa, creditPaisa: 0);

        long paymentTotal = 0L;
        foreach (var payment in payments)
        {
            var paymentAccountCode = SystemAccountCodes.ResolvePaymentAssetAccount(payment.Method, true);
            AddLine(entry, accounts, paymentAccountCode, debitPaisa: 0, creditPaisa: payment.AmountPaisa);
            paymentTotal += payment.AmountPaisa;
        }

        var remainingPayable = invoice.NetAmountPaisa - paymentTotal;
        if (remainingPayable > 0)
        {
            AddLine(entry, accounts, "2100", debitPaisa: 0, creditPaisa: remainingPayable);
        }

        EnsureBalanced(entry);
        db.JournalEntries.Add(entry);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Checks the amount before any database work; the entry debits the category's expense account
    /// and credits the asset account resolved from the payment method.
    /// </summary>
    public async Task RecordExpenseAsync(ExpenseRecordRequest request, CancellationToken cancellationToken = default)
    {
        if (request.AmountPaisa <= 0)
        {
            throw new InvalidOperationException("Expense amount must be greater than zero.");
        }

        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await EnsureSystemAccountsAsync(db, cancellationToken);

        var accounts = await LoadAccountsByCodeAsync(db, cancellationToken);
        var debitAccountCode = SystemAccountCodes.ResolveExpenseAccount(request.Category);
        var creditAccountCode = SystemAccountCodes.ResolvePaymentAssetAccount(request.PaymentMethod, true);

        // The source id is new on every call, so no existing-entry check applies and each call
        // posts a separate entry.
        var sourceDocumentId = Guid.NewGuid();
        var entry = new JournalEntry
        {
            EntryDateUtc = request.ExpenseDateUtc,
            VoucherNo = CreateVoucherNo("EXP"),
            Narration = string.IsNullOrWhiteSpace(request.Notes)
                ? $"{request.Category} expense paid by {request.PaymentMethod}"
                : $"{request.Category} expense paid by {request.PaymentMethod}: {request.Notes.Trim()}",
            SourceDocumentType = "OperationalExpense",
            SourceDocumentId = sourceDocumentId
        };

        AddLine(entry, accounts, debitAccountCode, debitPaisa: request.AmountPaisa, creditPaisa: 0);
        AddLine(entry, accounts, creditAccountCode, debitPaisa: 0, creditPaisa: request.AmountPaisa);

        EnsureBalanced(entry);
        db.JournalEntries.Add(entry);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Compares codes only: a seed is added just when no account of any kind already has its code,
    /// and added accounts are marked IsSystem so LoadAccountsByCodeAsync picks them up.
    /// </summary>
    internal static async Task EnsureSystemAccountsAsync(AppDbContext db, CancellationToken cancellationToken = default)
    {
        var existing = await db.LedgerAccounts
            .Select(x => x.Code)
            .ToListAsync(cancellationToken);

        foreach (var seed in ChartOfAccounts.Accounts)
        {
            if (!existing.Contains(seed.Code))
            {
                db.LedgerAccounts.Add(new LedgerAccount
                {
                    Code = seed.Code,
                    Name = seed.Name,
                    AccountType = seed.AccountType,
                    IsSystem = true
                });
            }
        }

        // Saving here, before callers load accounts, makes the seeded rows visible to the next
        // query on the same context.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only IsSystem accounts are loaded; ToDictionaryAsync throws if two of them share a code.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, LedgerAccount>> LoadAccountsByCodeAsync(
        AppDbContext db,
        CancellationToken cancellationToken)
    {
        return await db.LedgerAccounts
            .Where(x => x.IsSystem)
            .ToDictionaryAsync(x => x.Code, cancellationToken);
    }

    private static void AddLine(
        JournalEntry entry,
        IReadOnlyDictionary<string, LedgerAccount> accounts,
        string accountCode,
        long debitPaisa,
        long creditPaisa)
    {
        // A code that resolves to no system account aborts the whole posting before anything is
        // saved.
        if (!accounts.TryGetValue(accountCode, out var account))
        {
            throw new InvalidOperationException($"System ledger account {accountCode} is missing.");
        }

        entry.Lines.Add(new JournalLine
        {
            LedgerAccountId = account.Id,
            DebitPaisa = debitPaisa,
            CreditPaisa = creditPaisa
        });
    }

    /// <summary>
    /// Total debit must be positive and equal total credit, and each line must carry exactly one
    /// positive side with the other zero.
    /// </summary>
    private static void EnsureBalanced(JournalEntry entry)
    {
        var totalDebit = entry.Lines.Sum(x => x.DebitPaisa);
        var totalCredit = entry.Lines.Sum(x => x.CreditPaisa);
        if (totalDebit <= 0 || totalDebit != totalCredit)
        {
            throw new InvalidOperationException($"Journal entry is not balanced. Debit={totalDebit}, Credit={totalCredit}.");
        }

        if (entry.Lines.Any(x => x.DebitPaisa < 0 || x.CreditPaisa < 0 || (x.DebitPaisa == 0 && x.CreditPaisa == 0) || (x.DebitPaisa > 0 && x.CreditPaisa > 0)))
        {
            throw new InvalidOperationException("Journal lines must contain one positive debit or one positive credit.");
        }
    }

    /// <summary>
    /// Joins the prefix, the UTC time to the millisecond and a 32-digit hex GUID, so two vouchers
    /// made in the same millisecond still differ.
    /// </summary>
    private static string CreateVoucherNo(string prefix) => $"JV-{prefix}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
}
