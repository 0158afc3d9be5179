/*
 * Backs the dashboard shell page. It loads four headline metrics from the database and the
 * inventory service: today's sales, the low-stock count, outstanding dues and net profit. It also
 * runs a quick-expense dialog that records an expense through the accounting service, logs a
 * cash-out on the current shift for cash payments, and then reloads the metrics. Labels are read
 * through the translator on every get. When the language changes, all bindings are told to re-read
 * and the option lists are rebuilt.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using TorreNex.Application.Inventory;
using TorreNex.Application.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreNex.Application.Accounting;
using TorreNex.Application.Abstractions;
using Microsoft.EntityFrameworkCore;
using TorreNex.Infrastructure.Persistence;

namespace TorreNex.Desktop.ViewModels;

public sealed partial class ShellPageViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// These services stay null when either of the first two constructors is used. InitializeAsync
    /// then does nothing, and saving an expense reports that accounting is unavailable.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext>? _dbFactory;
    private readonly IInventoryIntelligenceService? _inventoryService;
    private readonly ILanguageService? _languageService;
    private readonly IAccountingService? _accountingService;
    private readonly IShiftManagementService? _shiftService;
    private readonly ICurrentUserService? _currentUserService;
    /// <summary>
    /// These are translation keys, not display text. Title and Subtitle translate them on each
    /// read.
    /// </summary>
    private readonly string _titleKey = "Dashboard";
    private readonly string _subtitleKey = "Operational overview";

    [ObservableProperty]
    private string moduleKey = "dashboard";

    /// <summary>
    /// Amounts are preformatted display strings. The dash placeholder stays until InitializeAsync
    /// succeeds for that field.
    /// </summary>
    [ObservableProperty]
    private string todaySalesAmount = "৳ —";

    [ObservableProperty]
    private int lowStockCount;

    [ObservableProperty]
    private string totalDuesAmount = "৳ —";

    [ObservableProperty]
    private string netProfitAmount = "৳ —";

    [ObservableProperty]
    private bool isLoadingMetrics;

    [ObservableProperty]
    private bool isQuickExpenseOpen;

    /// <summary>
    /// Raw, untranslated values. They are what the accounting service receives as the category and
    /// payment method, and what IsCashPayment compares against.
    /// </summary>
    public ObservableCollection<string> QuickExpenseCategories { get; } =
    [
        "Rent", "Salary", "Utilities", "Marketing", "Miscellaneous"
    ];

    public ObservableCollection<string> QuickExpensePaymentMethods { get; } =
    [
        "Cash", "Bank/Card", "Mobile Banking"
    ];

    [ObservableProperty]
    private string quickExpenseAmountText = "";

    /// <summary>
    /// Rebuilt by RefreshQuickExpenseOptions from the raw lists, each entry pairing a raw value
    /// with its translation.
    /// </summary>
    public ObservableCollection<LocalizedOption> LocalizedQuickExpenseCategories { get; } = [];
    public ObservableCollection<LocalizedOption> LocalizedQuickExpensePaymentMethods { get; } = [];

    /// <summary>
    /// Holds a raw value from QuickExpenseCategories or QuickExpensePaymentMethods, so the cash
    /// check in SaveQuickExpenseAsync can match "Cash".
    /// </summary>
    [ObservableProperty]
    private string? selectedQuickExpenseCategory;

    [ObservableProperty]
    private string? selectedQuickExpensePaymentMethod;

    [ObservableProperty]
    private string quickExpenseNote = "";

    [ObservableProperty]
    private string quickExpenseError = "";

    [ObservableProperty]
    private string quickExpenseStatus = "";

    [ObservableProperty]
    private bool isHelpOpen;

    public ShellPageViewModel()
    {
    }

    /// <summary>
    /// The title and subtitle are used as translation keys. No services are set, so metrics and
    /// expenses stay inactive.
    /// </summary>
    public ShellPageViewModel(string title, string subtitle, string moduleKey)
    {
        _titleKey = title;
        _subtitleKey = subtitle;
        ModuleKey = moduleKey;
    }

    public ShellPageViewModel(IDbContextFactory<AppDbContext> dbFactory, IInventoryIntelligenceService inventoryService, ILanguageService languageService, IAccountingService accountingService, IShiftManagementService shiftService, ICurrentUserService currentUserService)
    {
        _dbFactory = dbFactory;
        _inventoryService = inventoryService;
        _languageService = languageService;
        _accountingService = accountingService;
        _shiftService = shiftService;
        _currentUserService = currentUserService;
        _titleKey = "Dashboard";
        _subtitleKey = "Operational overview";
        ModuleKey = "dashboard";
        // A language switch re-raises every binding and rebuilds the localized option lists, so
        // the dialog shows the new language.
        _languageService.LanguageChanged += (_, _) =>
        {
            RefreshTranslations();
            RefreshQuickExpenseOptions();
        };
        // Fills the option lists and default selections before the view first binds.
        RefreshQuickExpenseOptions();
    }

    public string Title => Localization.Tr.Get(_titleKey);

    public string Subtitle => Localization.Tr.Get(_subtitleKey);

    public string TodayLabel => Localization.Tr.Get("Today's Sales");

    public string LowStockLabel => Localization.Tr.Get("Low Stock Alerts");

    public string DuesLabel => Localization.Tr.Get("Outstanding Dues");

    public string NetProfitLabel => Localization.Tr.Get("Net Profit");

    public string QuickExpenseLabel => Localization.Tr.Get("Add Expense");

    public string CashboxLabel => Localization.Tr.Get("Cashbox");

    public string AnalyticsLabel => Localization.Tr.Get("Analytics");

    public string AnalyticsDescription => Localization.Tr.Get("Review revenue, profit and inventory movement from the reports workspace.");

    public string WorkQueueLabel => Localization.Tr.Get("Work Queue");

    public string WorkQueueDescription => Localization.Tr.Get("Monitor low stock, due payments and register tasks from the active modules.");

    public string AuditLabel => Localization.Tr.Get("Audit");

    public string AuditDescription => Localization.Tr.Get("Security-sensitive events are tracked offline in the audit trail.");

    public string CategoryLabel => Localization.Tr.Get("Category");

    public string PaidFromLabel => Localization.Tr.Get("Paid From");

    public string AmountLabel => Localization.Tr.Get("Amount");

    public string NoteLabel => Localization.Tr.Get("Note");

    public string CancelLabel => Localization.Tr.Get("Cancel");

    public string SaveExpenseLabel => Localization.Tr.Get("Save Expense");

    public string ShortcutHelpLabel => Localization.Tr.Get("Keyboard Shortcuts");

    public string HelpLabel => Localization.Tr.Get("Quick Help");

    public string CloseLabel => Localization.Tr.Get("Close");

    public string HelpShortcutLabel => Localization.Tr.Get("F1 - Help");

    public string AddProductShortcutLabel => Localization.Tr.Get("F2 - Add Product");

    public string CompleteSaleShortcutLabel => Localization.Tr.Get("F5 - Complete Sale");

    public string ClearCartShortcutLabel => Localization.Tr.Get("F8 - Clear Cart");

    public string SearchShortcutLabel => Localization.Tr.Get("Ctrl + S - Search");

    public string CloseShortcutLabel => Localization.Tr.Get("Esc - Close/Cancel");

    /// <summary>
    /// An empty property name tells bindings that every property changed, so all the translated
    /// labels are re-read at once.
    /// </summary>
    public void RefreshTranslations()
    {
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Falls back to the key itself when there is no language service or it returns null.
    /// </summary>
    private string Translate(string key) => _languageService?.Translate(key) ?? key;

    public bool HasQuickExpenseError => !string.IsNullOrWhiteSpace(QuickExpenseError);

    public bool HasQuickExpenseStatus => !string.IsNullOrWhiteSpace(QuickExpenseStatus);

    /// <summary>
    /// HasQuickExpenseError and HasQuickExpenseStatus are computed, so they must be raised by hand
    /// whenever their source changes.
    /// </summary>
    partial void OnQuickExpenseErrorChanged(string value)
    {
        OnPropertyChanged(nameof(HasQuickExpenseError));
    }

    partial void OnQuickExpenseStatusChanged(string value)
    {
        OnPropertyChanged(nameof(HasQuickExpenseStatus));
    }

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        // Without the database factory or the inventory service, the placeholders are left as they
        // are.
        if (_dbFactory is null || _inventoryService is null)
        {
            return;
        }

        IsLoadingMetrics = true;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

            var snapshot = await _inventoryService.BuildSnapshotAsync(cancellationToken: cancellationToken);
            LowStockCount = snapshot.LowStockCount;

            var utcNow = DateTime.UtcNow;
            // Day boundaries are UTC midnight. A sale at 23:30 UTC falls in that UTC day's window,
            // whatever the local date is.
            var todayUtc = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, 0, 0, 0, DateTimeKind.Utc);
            var tomorrowUtc = todayUtc.AddDays(1);

            var sumSales = await db.SalesInvoices.AsNoTracking()
                .Where(s => s.InvoiceDateUtc >= todayUtc && s.InvoiceDateUtc < tomorrowUtc)
                .SumAsync(s => (long?)s.NetAmountPaisa, cancellationToken);

            // Paisa are converted to taka with two decimals in invariant format. For example,
            // 123456 paisa becomes "৳ 1,234.56".
            TodaySalesAmount = "৳ " + ((sumSales ?? 0) / 100m).ToString("N2", CultureInfo.InvariantCulture);

            // Dues are the customers' current balances, with no date window.
            var sumDues = await db.Customers.AsNoTracking()
                .SumAsync(c => (long?)c.CurrentBalancePaisa, cancellationToken);

            TotalDuesAmount = "৳ " + ((sumDues ?? 0) / 100m).ToString("N2", CultureInfo.InvariantCulture);

            // Net profit over the 30 days before today plus today: credits to 4000 minus debits to
            // 5000 and the expense accounts 6100-6500. Only one side of each account is summed, so
            // reversing entries on the other side do not reduce these totals.
            long monthRev = await SumJournalAsync(db, todayUtc.AddDays(-30), tomorrowUtc, "4000", credit: true, cancellationToken);
            long monthCogs = await SumJournalAsync(db, todayUtc.AddDays(-30), tomorrowUtc, "5000", credit: false, cancellationToken);
            // Accumulates debits across the five expense accounts, one query per account.
            long monthOpex = 0;
            foreach (var expenseCode in new[] { SystemAccountCodes.RentExpense, SystemAccountCodes.SalaryExpense, SystemAccountCodes.UtilitiesExpense, SystemAccountCodes.MarketingExpense, SystemAccountCodes.MiscExpense })
            {
                monthOpex += await SumJournalAsync(db, todayUtc.AddDays(-30), tomorrowUtc, expenseCode, credit: false, cancellationToken);
            }

            // Formatted with the current culture, unlike the invariant format above. Example:
            // 500000 − 300000 − 50000 = 150000 paisa, which shows as 1,500.00. A loss shows as a
            // negative amount.
            NetProfitAmount = $"৳ {(((monthRev - monthCogs - monthOpex) / 100m)):N2}";
        }
        catch (Exception ex)
        {
            // Any failure is shown in the net profit slot, cut to 48 characters plus an ellipsis.
            // Fields set before the failure keep their new values.
            NetProfitAmount = "… " + (ex.Message.Length > 48 ? ex.Message[..48] + "…" : ex.Message);
        }
        finally
        {
            IsLoadingMetrics = false;
        }
    }

    [RelayCommand]
    private void OpenQuickExpense()
    {
        QuickExpenseError = "";
        QuickExpenseStatus = "";
        QuickExpenseAmountText = "";
        QuickExpenseNote = "";
        RefreshQuickExpenseOptions();
        IsQuickExpenseOpen = true;
    }

    private void RefreshQuickExpenseOptions()
    {
        LocalizedQuickExpenseCategories.Clear();
        foreach (var category in QuickExpenseCategories)
        {
            LocalizedQuickExpenseCategories.Add(new LocalizedOption(category, Translate(category)));
        }

        LocalizedQuickExpensePaymentMethods.Clear();
        foreach (var paymentMethod in QuickExpensePaymentMethods)
        {
            LocalizedQuickExpensePaymentMethods.Add(new LocalizedOption(paymentMethod, Translate(paymentMethod)));
        }

        // Defaults apply only while unset: the last category ("Miscellaneous") and the first
        // payment method ("Cash").
        SelectedQuickExpenseCategory ??= QuickExpenseCategories.Last();
        SelectedQuickExpensePaymentMethod ??= QuickExpensePaymentMethods.First();
    }

    [RelayCommand]
    private void CloseQuickExpense()
    {
        IsQuickExpenseOpen = false;
    }

    [RelayCommand]
    private void OpenHelp()
    {
        IsHelpOpen = true;
    }

    [RelayCommand]
    private void CloseHelp()
    {
        IsHelpOpen = false;
    }

    [RelayCommand]
    private async Task SaveQuickExpenseAsync(CancellationToken cancellationToken)
    {
        // Clears earlier messages so that only the outcome of this attempt is shown.
        QuickExpenseError = "";
        QuickExpenseStatus = "";

        if (_accountingService is null)
        {
            QuickExpenseError = Localization.Tr.Get("Accounting service is not available.");
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedQuickExpenseCategory))
        {
            QuickExpenseError = Localization.Tr.Get("Select an expense category.");
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedQuickExpensePaymentMethod))
        {
            QuickExpenseError = Localization.Tr.Get("Select a payment method.");
            return;
        }

        // Parsing goes through the language service for locale-aware input. With no language
        // service, amount stays null and the save is rejected.
        var amount = _languageService?.ParseDecimal(QuickExpenseAmountText);
        if (amount is null or <= 0)
        {
            QuickExpenseError = Localization.Tr.Get("Enter a valid amount.");
            return;
        }

        try
        {
            // The expense is recorded before the cash-out. If the cash-out throws, the expense is
            // already saved and only the error is shown.
            var amountPaisa = ToPaisa(amount.Value);
            await _accountingService.RecordExpenseAsync(
                new ExpenseRecordRequest(
                    DateTime.UtcNow,
                    SelectedQuickExpenseCategory,
                    amountPaisa,
                    SelectedQuickExpensePaymentMethod,
                    QuickExpenseNote),
                cancellationToken);

            // A cash-out is logged only when a shift service exists, a user is signed in, and the
            // payment method is exactly "Cash".
            if (_shiftService is not null && _currentUserService?.UserId is { } userId && IsCashPayment(SelectedQuickExpensePaymentMethod))
            {
                await _shiftService.RecordCashOutAsync(
                    userId,
                    amountPaisa,
                    ("Expense: " + SelectedQuickExpenseCategory + " " + QuickExpenseNote).Trim(),
                    cancellationToken);
            }

            QuickExpenseStatus = Localization.Tr.Get("Expense saved.");
            IsQuickExpenseOpen = false;
            // Reloads the dashboard metrics so the new expense shows in net profit.
            await InitializeAsync(cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            QuickExpenseError = ex.Message;
        }
    }

    /// <summary>
    /// Sums one side of a ledger account's journal lines over the half-open window [fromUtc,
    /// toUtc). Credit selects CreditPaisa, otherwise DebitPaisa. The nullable sum returns 0 when no
    /// line matches.
    /// </summary>
    private static async Task<long> SumJournalAsync(
        AppDbContext db,
        DateTime fromUtc,
        DateTime toUtc,
        string accountCode,
        bool credit,
        CancellationToken cancellationToken)
    {
        // Trimmed so that codes passed with stray spaces still match.
        var code = accountCode.Trim();
        if (credit)
        {
            var v = await db.JournalLines.AsNoTracking()
                .Where(l => l.JournalEntry.EntryDateUtc >= fromUtc && l.JournalEntry.EntryDateUtc < toUtc && l.LedgerAccount.Code == code)
                .SumAsync(l => (long?)l.CreditPaisa, cancellationToken);
            return v ?? 0;
        }

        var w = await db.JournalLines.AsNoTracking()
            .Where(l => l.JournalEntry.EntryDateUtc >= fromUtc && l.JournalEntry.EntryDateUtc < toUtc && l.LedgerAccount.Code == code)
            .SumAsync(l => (long?)l.DebitPaisa, cancellationToken);
        return w ?? 0;
    }

    private static long ToPaisa(decimal amount)
    {
        // Rounds to whole paisa with halves going away from zero: 12.345 becomes 1234.5, then
        // 1235, and 12.344 becomes 1234. Values beyond the long range throw, and
        // SaveQuickExpenseAsync catches that.
        return decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));
    }

    private static bool IsCashPayment(string paymentMethod)
    {
        // An exact, case-sensitive match against the raw value. A translated display string would
        // not match.
        return paymentMethod == "Cash";
    }
}
