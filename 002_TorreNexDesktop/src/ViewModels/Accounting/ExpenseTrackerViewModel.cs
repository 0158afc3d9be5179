/*
 * Collects an expense from form inputs, validates it, posts it through the accounting service and,
 * for cash payments, also records a shift cash-out for the current user; it then lists the latest
 * expense debit lines read straight from the journal tables. InitializeAsync must run first: it
 * checks the accounting.post permission and the Accounting feature flag and sets
 * IsAccountingEnabled, which SaveExpenseAsync requires. It also ensures the system accounts exist
 * and loads the list. Labels come from the language service and are re-read when the language
 * changes. Amounts travel as whole paisa and are shown back as decimals.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Accounting;
using TorreNex.Application.Localization;
using TorreNex.Domain.Configuration;
using TorreNex.Infrastructure.Persistence;

namespace TorreNex.Desktop.ViewModels.Accounting;

public sealed partial class ExpenseTrackerViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// The recent list is queried from this context directly rather than through the accounting
    /// service, and with AsNoTracking, so the loaded rows are not tracked.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly IAccountingService _accountingService;
    private readonly ILanguageService _languageService;
    private readonly IShiftManagementService _shiftService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// A fixed list; the constructor preselects its first entry, so a category is set unless the
    /// user clears the selection.
    /// </summary>
    public ObservableCollection<string> ExpenseCategories { get; } =
    [
        "Rent",
        "Salary",
        "Utilities",
        "Marketing",
        "Miscellaneous"
    ];

    /// <summary>
    /// As with categories, the constructor preselects the first method.
    /// </summary>
    public ObservableCollection<string> PaymentMethods { get; } =
    [
        "Cash",
        "Bank/Card",
        "Mobile Banking"
    ];

    public ObservableCollection<RecentExpenseRowViewModel> RecentExpenses { get; } = [];

    [ObservableProperty]
    private bool isAccountingEnabled;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private DateTime expenseDate = DateTime.Today;

    [ObservableProperty]
    private string? selectedCategory;

    [ObservableProperty]
    private string? selectedPaymentMethod;

    [ObservableProperty]
    private string amountText = "";

    [ObservableProperty]
    private string notes = "";

    [ObservableProperty]
    private string errorMessage = "";

    [ObservableProperty]
    private string statusMessage = "";

    public ExpenseTrackerViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        IAccountingService accountingService,
        ILanguageService languageService,
        IShiftManagementService shiftService,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _featureGate = featureGate;
        _accountingService = accountingService;
        _languageService = languageService;
        _shiftService = shiftService;
        _currentUserService = currentUserService;
        // An empty property name tells bindings that every property changed, so Title, Subtitle
        // and Labels are read again in the new language.
        _languageService.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);
        SelectedCategory = ExpenseCategories.FirstOrDefault();
        SelectedPaymentMethod = PaymentMethods.FirstOrDefault();
    }

    public string Title => _languageService.Translate("Expenses");
    public string Subtitle => _languageService.Translate("Expenses subtitle");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// HasError and HasStatus are computed, so their change notices have to be raised from these
    /// hooks on the generated setters.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        ErrorMessage = "";
        StatusMessage = "";
        // Without the permission the method returns before reading the feature flags, so
        // IsAccountingEnabled is left unchanged and the list is not loaded.
        if (!CanPostAccounting)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to post accounting entries.");
            return;
        }

        IsBusy = true;
        try
        {
            var flags = await _featureGate.GetSnapshotAsync(cancellationToken);
            // A missing Accounting flag counts as disabled, the same as a flag set to false.
            IsAccountingEnabled = flags.TryGetValue(FeatureKey.Accounting, out var accounting) && accounting;
            if (!IsAccountingEnabled)
            {
                ErrorMessage = "Accounting is disabled for this installation.";
                return;
            }

            await _accountingService.EnsureSystemAccountsAsync(cancellationToken);
            await LoadRecentExpensesAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            ErrorMessage = $"Failed to load expenses: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveExpenseAsync()
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!CanPostAccounting)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to post accounting entries.");
            return;
        }
        if (!IsAccountingEnabled)
        {
            ErrorMessage = "Accounting is disabled.";
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedCategory))
        {
            ErrorMessage = "Select an expense category.";
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedPaymentMethod))
        {
            ErrorMessage = "Select a payment method.";
            return;
        }

        // A null result, zero or a negative amount stops here, before IsBusy is set or anything is
        // posted.
        var amount = _languageService.ParseDecimal(AmountText);
        if (amount is null or <= 0m)
        {
            ErrorMessage = "Enter an expense amount greater than zero.";
            return;
        }

        IsBusy = true;
        try
        {
            // The chosen day is taken as local midnight and converted to UTC, so in a UTC+6 zone
            // it becomes 18:00 UTC of the previous day. ToPaisa runs inside this try, so an amount
            // too large for a long is reported by the catch below.
            await _accountingService.RecordExpenseAsync(
                new ExpenseRecordRequest(
                    DateTime.SpecifyKind(ExpenseDate.Date, DateTimeKind.Local).ToUniversalTime(),
                    SelectedCategory,
                    ToPaisa(amount.Value),
                    SelectedPaymentMethod,
                    Notes));
            
            // The journal is posted before the shift cash-out. If the cash-out throws, the journal
            // entry stays posted, the error is shown beside the status and the inputs are still
            // cleared, so saving again cannot post the same expense twice. No cash-out happens
            // when no user id is available.
            if (_currentUserService.UserId is Guid userId)
            {
                // A case-insensitive substring test: "Cash" matches, while "Bank/Card" and "Mobile
                // Banking" do not.
                if (SelectedPaymentMethod.Contains("cash", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The text is trimmed, so with empty Notes "Expense: Rent " becomes
                        // "Expense: Rent".
                        await _shiftService.RecordCashOutAsync(userId, ToPaisa(amount.Value), $"Expense: {SelectedCategory} {Notes}".Trim());
                    }
                    catch (Exception exception)
                    {
                        ErrorMessage = _languageService.Translate("The expense was posted, but the shift cash-out failed:") + " " + exception.Message;
                    }
                }
            }

            StatusMessage = "Expense recorded and journal posted.";
            // The inputs are cleared once the journal entry is posted, so only a failed posting
            // keeps the entry for a retry.
            AmountText = "";
            Notes = "";
            // The reload runs without a cancellation token. If it throws, the outer catch replaces
            // ErrorMessage, including any cash-out message, while the success status stays shown.
            await LoadRecentExpensesAsync();
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only reloads the list; it checks neither the permission nor the accounting flag.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync() => await LoadRecentExpensesAsync();

    private async Task LoadRecentExpensesAsync(CancellationToken cancellationToken = default)
    {
        // RecordExpenseAsync posts each expense as one entry whose debit line is the expense
        // account and whose narration names the payment method.
        var expenses = await (
                from entry in _db.JournalEntries.AsNoTracking()
                join line in _db.JournalLines.AsNoTracking() on entry.Id equals line.JournalEntryId
                join account in _db.LedgerAccounts.AsNoTracking() on line.LedgerAccountId equals account.Id
                where entry.SourceDocumentType == "OperationalExpense" && line.DebitPaisa > 0
                orderby entry.EntryDateUtc descending
                select new { entry.EntryDateUtc, account.Name, entry.Narration, line.DebitPaisa })
            .Take(50)
            .ToListAsync(cancellationToken);

        // Clearing first makes each load replace the list rather than append to it.
        RecentExpenses.Clear();
        foreach (var expense in expenses)
        {
            var notes = expense.Narration ?? "";
            RecentExpenses.Add(new RecentExpenseRowViewModel(
                expense.EntryDateUtc.ToLocalTime(),
                expense.Name,
                ExtractPaymentMethod(notes),
                expense.DebitPaisa / 100m,
                notes));
        }
    }

    /// <summary>
    /// Takes the text after the first " paid by " up to the first colon. "Rent paid by Cash: door"
    /// gives "Cash", a narration without the marker gives "", and one without a colon keeps the
    /// rest of the text.
    /// </summary>
    private static string ExtractPaymentMethod(string notes)
    {
        var marker = notes.IndexOf(" paid by ", StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
            return "";
        var after = notes[(marker + " paid by ".Length)..];
        var colon = after.IndexOf(':');
        return colon >= 0 ? after[..colon] : after;
    }

    /// <summary>
    /// Scales to hundredths and rounds halves away from zero, so 12.345 becomes 1234.5 and then
    /// 1235. decimal.ToInt64 throws OverflowException if the rounded value is outside the long
    /// range.
    /// </summary>
    private static long ToPaisa(decimal amount) =>
        decimal.ToInt64(decimal.Round(amount * 100, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Evaluated on every access, so a changed permission takes effect at the next initialize or
    /// save.
    /// </summary>
    private bool CanPostAccounting => _currentUserService.HasPermission("accounting.post");
}
