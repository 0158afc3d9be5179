/*
 * Backs a WPF customer-accounts page that lists customers matching a search and shows the selected
 * customer's statement for a date range. It also runs the account actions: credit limits,
 * payments, new customers, deletion, CSV import and export, a PDF statement and a due-reminder
 * SMS. Every command first checks the "customers.view" or "customers.manage" permission and
 * reports a refusal or failure through ErrorMessage, while successes go to StatusMessage. Changing
 * SelectedCustomer resets the credit-limit text, refreshes whether delete is allowed and starts a
 * statement load. LoadCustomersAsync keeps the previous selection by id, so commands that reload
 * after a change stay on the same customer when it is still listed.
 */
using TorreNex.Application.Customers;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Application.Messaging;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;

namespace TorreNex.Desktop.ViewModels.Customers;

public sealed partial class CustomerAccountsViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// All services come from the constructor and are only read afterwards; the db factory is used
    /// only for the soft delete, and everything else goes through the account service.
    /// </summary>
    private readonly ICustomerAccountService _customerAccountService;
    private readonly ISmsService _smsService;
    private readonly ICsvDataService _csvService;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IShiftManagementService _shiftService;
    /// <summary>
    /// Counter of statement loads, changed only by LoadStatementAsync; it holds the number of the
    /// most recent load.
    /// </summary>
    private int _statementLoad;
    public ObservableCollection<CustomerAccountSummaryDto> Customers { get; } = new();
    public ObservableCollection<CustomerTransactionDto> Transactions { get; } = new();
    /// <summary>
    /// IsCashPayment compares the chosen entry with "Cash" ignoring case, and only a cash payment
    /// also adds a cash-in to the user's shift.
    /// </summary>
    public ObservableCollection<string> PaymentMethods { get; } = new() { "Cash", "Card", "MobileBanking", "Bank" };

    /// <summary>
    /// The toolkit generates a public property for each of these fields, such as SearchText,
    /// together with the partial On…Changed hooks used further down.
    /// </summary>
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private CustomerAccountSummaryDto? selectedCustomer;
    /// <summary>
    /// Amount and limit fields stay text and are parsed by ParseDecimal only when a command runs,
    /// so invalid input produces an error message and nothing is written.
    /// </summary>
    [ObservableProperty] private string paymentAmountText = "0";
    [ObservableProperty] private string creditLimitText = "0";
    [ObservableProperty] private string selectedPaymentMethod = "Cash";
    [ObservableProperty] private string referenceNo = "";
    [ObservableProperty] private string notes = "";
    /// <summary>
    /// FromDate and ToDate bound the statement and the PDF export; the constructor starts them as a
    /// one-month window ending today.
    /// </summary>
    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private string errorMessage = "";
    [ObservableProperty] private string newCustomerName = "";
    [ObservableProperty] private string newCustomerPhone = "";
    [ObservableProperty] private string newCustomerEmail = "";
    [ObservableProperty] private string newCustomerAddress = "";
    [ObservableProperty] private string newCustomerCreditLimitText = "0";

    public CustomerAccountsViewModel(
        ICustomerAccountService customerAccountService,
        ISmsService smsService,
        ICsvDataService csvService,
        IDbContextFactory<AppDbContext> dbFactory,
        ILanguageService languageService,
        ICurrentUserService currentUserService,
        IShiftManagementService shiftService)
    {
        _customerAccountService = customerAccountService;
        _smsService = smsService;
        _csvService = csvService;
        _dbFactory = dbFactory;
        _languageService = languageService;
        _currentUserService = currentUserService;
        _shiftService = shiftService;
        // Raising PropertyChanged with an empty name tells bindings that every property changed,
        // so Title, Subtitle and Labels re-read their translations after a language switch.
        _languageService.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);
        FromDate = DateTime.Today.AddMonths(-1);
        ToDate = DateTime.Today;
    }

    public string Title => _languageService.Translate("Customer Accounts & Credit");
    public string Subtitle => _languageService.Translate("Manage customer balances, credit limits and loyalty points");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Has no try/catch, so a failure in LoadCustomersAsync reaches the caller instead of
    /// ErrorMessage.
    /// </summary>
    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!EnsureCanViewCustomers())
        {
            return;
        }

        await LoadCustomersAsync(cancellationToken);
        // A Guid parameter preselects that customer, but only if it is among the loaded search
        // results; otherwise the selection LoadCustomersAsync made is kept.
        if (parameter is Guid customerId)
        {
            SelectedCustomer = Customers.FirstOrDefault(x => x.Id == customerId) ?? SelectedCustomer;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        if (!EnsureCanViewCustomers())
        {
            return;
        }

        try
        {
            // Reloads using the current SearchText; the previous selection survives if it is still
            // in the results.
            await LoadCustomersAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        if (!EnsureCanViewCustomers())
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = "customers_export.csv"
        };
        // Cancelling the dialog returns quietly, without a status or error message.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await _csvService.ExportCustomersAsync(dialog.FileName);
            StatusMessage = _languageService.Translate("Customers exported successfully.");
        }
        catch (Exception ex)
        {
            ErrorMessage = _languageService.Translate("Export failed") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        if (!EnsureCanManageCustomers())
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = _languageService.Translate("Import Customers CSV"),
            Filter = "CSV Files (*.csv)|*.csv",
            CheckFileExists = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await _csvService.ImportCustomersAsync(dialog.FileName);
            StatusMessage = _languageService.Translate("Customers imported successfully.");
            // Reloads after the import so newly imported customers appear in the list.
            await LoadCustomersAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = _languageService.Translate("Import failed") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveCreditLimitAsync()
    {
        // Clearing both messages first keeps an old success or error from showing beside the
        // result of this attempt.
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanManageCustomers())
        {
            return;
        }

        if (SelectedCustomer is null)
        {
            ErrorMessage = _languageService.Translate("Select a customer.");
            return;
        }

        // Text that fails to parse and negative values are rejected, while zero is accepted: "-5"
        // gives the error and "0" is saved.
        if (_languageService.ParseDecimal(CreditLimitText) is not decimal limit || limit < 0)
        {
            ErrorMessage = _languageService.Translate("Enter a valid credit limit.");
            return;
        }

        try
        {
            IsBusy = true;
            await _customerAccountService.UpdateCreditLimitAsync(SelectedCustomer.Id, limit);
            StatusMessage = _languageService.Translate("Credit limit updated.");
            // Reloads so the list shows the stored limit, keeping the same customer selected.
            await LoadCustomersAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateCustomerAsync()
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanManageCustomers())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(NewCustomerName))
        {
            ErrorMessage = _languageService.Translate("Name is required.");
            return;
        }

        // Same rule as the credit-limit edit: unparseable or negative text is refused and zero is
        // allowed.
        if (_languageService.ParseDecimal(NewCustomerCreditLimitText) is not decimal limit || limit < 0)
        {
            ErrorMessage = _languageService.Translate("Enter a valid credit limit.");
            return;
        }

        try
        {
            IsBusy = true;
            var customerId = await _customerAccountService.CreateCustomerAsync(
                NewCustomerName,
                NewCustomerPhone,
                NewCustomerEmail,
                NewCustomerAddress,
                limit);
            StatusMessage = _languageService.Translate("Customer created successfully.");
            await LoadCustomersAsync();
            // The current search may leave the new customer out of the list; the selection then stays.
            SelectedCustomer = Customers.FirstOrDefault(x => x.Id == customerId) ?? SelectedCustomer;
            // The form is cleared only on success; after an exception the entries stay so they can
            // be corrected.
            NewCustomerName = "";
            NewCustomerPhone = "";
            NewCustomerEmail = "";
            NewCustomerAddress = "";
            NewCustomerCreditLimitText = "0";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ReceivePaymentAsync()
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanManageCustomers())
        {
            return;
        }

        if (SelectedCustomer is null)
        {
            ErrorMessage = _languageService.Translate("Select a customer.");
            return;
        }
        // Unlike the credit limit, a payment must be strictly positive, so "0" is rejected.
        if (_languageService.ParseDecimal(PaymentAmountText) is not decimal amount || amount <= 0)
        {
            ErrorMessage = _languageService.Translate("Enter a valid payment amount.");
            return;
        }

        try
        {
            IsBusy = true;
            // The payment is stamped with local time (DateTime.Now), unlike the SMS, which uses
            // UTC.
            await _customerAccountService.RecordPaymentAsync(new CustomerCreditPaymentRequest(
                SelectedCustomer.Id,
                amount,
                DateTime.Now,
                SelectedPaymentMethod,
                ReferenceNo,
                Notes));
            // Non-cash methods are recorded on the account only, and a cash payment skips the
            // shift entry when no user id is available.
            if (IsCashPayment(SelectedPaymentMethod) && _currentUserService.UserId is { } userId)
            {
                await _shiftService.RecordCashInAsync(
                    userId,
                    ToPaisa(amount),
                    $"Customer payment: {SelectedCustomer.Name} {ReferenceNo}".Trim());
            }
            StatusMessage = _languageService.Translate("Payment recorded.");
            PaymentAmountText = "0";
            ReferenceNo = "";
            Notes = "";
            await LoadCustomersAsync();
        }
        catch (Exception ex)
        {
            // The exception text goes through Translate, so service messages that match
            // translation keys appear localized.
            ErrorMessage = _languageService.Translate(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshStatementAsync()
    {
        if (!EnsureCanViewCustomers())
        {
            return;
        }

        // LoadStatementAsync handles its own exceptions, so no try/catch is needed here; this is
        // how edited dates take effect for the current customer.
        await LoadStatementAsync();
    }

    [RelayCommand]
    private async Task ExportStatementPdfAsync()
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanViewCustomers())
        {
            return;
        }

        if (SelectedCustomer is null)
        {
            ErrorMessage = _languageService.Translate("Select a customer.");
            return;
        }

        try
        {
            IsBusy = true;
            // The dialog opens while IsBusy is already true; cancelling returns through finally,
            // which clears IsBusy again.
            var outputPath = ShowSaveFileDialog(
                _languageService.Translate("Customer Statement") + " - " + SelectedCustomer.Name,
                "pdf",
                "PDF Files (*.pdf)|*.pdf");
            if (outputPath is null)
            {
                return;
            }

            var result = await _customerAccountService.GenerateStatementPdfAsync(
                SelectedCustomer.Id,
                FromDate,
                ToDate,
                outputPath);
            // The result's message is shown followed by the path of the written file.
            StatusMessage = result.Message + " " + result.OutputPath;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private string? ShowSaveFileDialog(string title, string extension, string filter)
    {
        // Builds a default name from the sanitized title, a yyyyMMdd_HHmm timestamp and the
        // extension, e.g. "Statement - Shop 1" with "pdf" gives "Statement_-_Shop_1_<stamp>.pdf";
        // TrimStart lets callers pass "pdf" or ".pdf".
        var fileName = $"{SanitizeFileName(title)}_{DateTime.Now:yyyyMMdd_HHmm}.{extension.TrimStart('.')}";

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = _languageService.Translate("Save") + " " + title,
            Filter = filter,
            DefaultExt = "." + extension.TrimStart('.'),
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = fileName
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both cancel (false)
        // and null as no file chosen.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Replaces every character that Path reports as invalid in a file name with '_', then replaces
    /// spaces with '_'; on Windows "a/b c" becomes "a_b_c".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(x => invalidChars.Contains(x) ? '_' : x).ToArray());
        // The blank check runs before spaces are replaced, so an empty or all-space title falls
        // back to "document".
        return string.IsNullOrWhiteSpace(sanitized) ? "document" : sanitized.Replace(' ', '_');
    }

    [RelayCommand]
    private async Task SendBakiReminderSmsAsync()
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanViewCustomers())
        {
            return;
        }

        if (SelectedCustomer is null)
        {
            ErrorMessage = _languageService.Translate("Select a customer.");
            return;
        }

        // Only a positive balance counts as due; zero and negative (credit) balances are refused.
        if (SelectedCustomer.CurrentBalance <= 0)
        {
            ErrorMessage = _languageService.Translate("This customer has no baki due.");
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedCustomer.Phone))
        {
            ErrorMessage = _languageService.Translate("Selected customer does not have a phone number.");
            return;
        }

        try
        {
            IsBusy = true;
            // The placeholders are replaced after translation, so every translated template must
            // keep {Name} and {Balance}; the balance uses N2 in the current culture, e.g. 1234.5
            // becomes "1,234.50" under en-US.
            var message = _languageService.Translate("Dear {Name}, your due is ৳ {Balance}. Please pay it soon. TORRENEX - Lumora Systems.")
                .Replace("{Name}", SelectedCustomer.Name)
                .Replace("{Balance}", SelectedCustomer.CurrentBalance.ToString("N2"));
            // The "BakiReminder" tag and the UTC timestamp travel with the message to the SMS
            // service.
            await _smsService.SendAsync(new SmsMessage(
                SelectedCustomer.Phone,
                message,
                "BakiReminder",
                DateTime.UtcNow));
            StatusMessage = _languageService.Translate("Baki reminder SMS queued through the local gateway.");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The button's availability comes from HasSelectedCustomer and is refreshed in
    /// OnSelectedCustomerChanged; the checks below still run because the command can be invoked
    /// directly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedCustomer))]
    private async Task DeleteSelectedCustomerAsync()
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanManageCustomers())
        {
            return;
        }

        if (SelectedCustomer is null)
        {
            ErrorMessage = _languageService.Translate("Select a customer.");
            return;
        }

        // Deletion requires a balance of exactly zero, so neither a due amount nor a credit can be
        // deleted.
        if (SelectedCustomer.CurrentBalance != 0)
        {
            ErrorMessage = _languageService.Translate("Customer has an outstanding balance and cannot be deleted.");
            return;
        }

        try
        {
            IsBusy = true;
            // A short-lived context from the factory, disposed when the method exits, including on
            // the early return below.
            await using var db = await _dbFactory.CreateDbContextAsync();
            var customer = await db.Customers.FirstOrDefaultAsync(x => x.Id == SelectedCustomer.Id);
            if (customer is null)
            {
                ErrorMessage = _languageService.Translate("Customer was not found.");
                return;
            }

            // Only the IsDeleted flag is set and saved; the row itself stays in the database.
            customer.IsDeleted = true;
            await db.SaveChangesAsync();
            Transactions.Clear();
            StatusMessage = _languageService.Translate("Customer moved to recycle bin.");
            // If the deleted customer is not returned again, LoadCustomersAsync selects the first
            // listed customer instead, which starts that customer's statement load.
            await LoadCustomersAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Has no exception handling of its own; each caller either catches or lets the exception
    /// propagate.
    /// </summary>
    private async Task LoadCustomersAsync(CancellationToken cancellationToken = default)
    {
        var selectedId = SelectedCustomer?.Id;
        Customers.Clear();
        // The search returns at most 100 matches for SearchText.
        foreach (var customer in await _customerAccountService.SearchCustomersAsync(SearchText, 100, cancellationToken))
        {
            Customers.Add(customer);
        }

        // Example: with customer 7 selected, a reload that still returns 7 keeps it; otherwise the
        // first result is selected, and an empty result clears the selection to null.
        SelectedCustomer = Customers.FirstOrDefault(x => x.Id == selectedId) ?? Customers.FirstOrDefault();
    }

    /// <summary>
    /// Also requires manage permission, so view-only users never get an enabled delete button.
    /// </summary>
    private bool HasSelectedCustomer() => CanManageCustomers && SelectedCustomer is not null;

    partial void OnSelectedCustomerChanged(CustomerAccountSummaryDto? value)
    {
        // Shows the selected customer's limit as N2 text, or "0" when nothing is selected.
        CreditLimitText = value?.CreditLimit.ToString("N2") ?? "0";
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();
        // Fire-and-forget is acceptable here because LoadStatementAsync catches its own exceptions
        // into ErrorMessage.
        _ = LoadStatementAsync();
    }

    private async Task LoadStatementAsync()
    {
        // Each load takes a new number. A load that a later one has overtaken drops its result, so
        // two quick selections never mix their transactions in one statement.
        var load = ++_statementLoad;
        // Clearing happens before the null check, so deselecting a customer also empties the
        // statement.
        Transactions.Clear();
        if (SelectedCustomer is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            // The dates are read at call time, so editing them changes the statement only on the
            // next refresh or selection.
            var statement = await _customerAccountService.BuildStatementAsync(SelectedCustomer.Id, FromDate, ToDate);
            if (load != _statementLoad)
            {
                return;
            }

            foreach (var transaction in statement.Transactions)
            {
                Transactions.Add(transaction);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// HasStatus and HasError are computed from the messages, so they need an explicit change
    /// notification whenever a message changes.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Both permissions are read fresh from the current user on each check, not cached.
    /// </summary>
    private bool CanViewCustomers => _currentUserService.HasPermission("customers.view");
    private bool CanManageCustomers => _currentUserService.HasPermission("customers.manage");

    private static bool IsCashPayment(string value) =>
        string.Equals(value, "Cash", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Converts to the smallest unit as a long by rounding away from zero, e.g. 12.345 becomes
    /// 1234.5, which becomes 1235.
    /// </summary>
    private static long ToPaisa(decimal amount) => decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Sets ErrorMessage only on refusal and never clears it; commands that need a clean slate
    /// reset the messages before calling.
    /// </summary>
    private bool EnsureCanViewCustomers()
    {
        if (CanViewCustomers)
        {
            return true;
        }

        ErrorMessage = _languageService.Translate("You do not have permission to view customer accounts.");
        return false;
    }

    private bool EnsureCanManageCustomers()
    {
        if (CanManageCustomers)
        {
            return true;
        }

        ErrorMessage = _languageService.Translate("You do not have permission to manage customer accounts.");
        return false;
    }
}
