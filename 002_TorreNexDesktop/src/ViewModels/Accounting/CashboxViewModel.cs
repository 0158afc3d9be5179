/*
 * Runs a cash drawer screen where the signed-in cashier opens and closes a shift, records cash
 * taken out of or put into the drawer, and counts notes by denomination to fill in the closing
 * amount. Each command clears both messages, checks the permission, the signed-in user and the
 * typed amount, then sets IsBusy around the shift service call and reloads through LoadAsync.
 * LoadAsync sets ActiveShift and RecentShifts. Changes to ActiveShift and IsBusy then turn the
 * commands on or off. Closing a shift can also write a backup zip to a configured folder.
 */
using System.Collections.ObjectModel;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreNex.Application.Printing;

namespace TorreNex.Desktop.ViewModels.Accounting;

public sealed partial class CashboxViewModel : ObservableObject, IWorkspacePage
{
    private readonly IShiftManagementService _shiftService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILanguageService _languageService;
    private readonly IPrintingService _printingService;
    private readonly IDatabaseBackupService _backupService;
    /// <summary>
    /// Read only in CloseShiftAsync, for the Backup:UsbAutoBackupPath key.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    /// <summary>
    /// Null means the last load found no open shift for the signed-in user. OnActiveShiftChanged
    /// uses it to decide which commands are enabled.
    /// </summary>
    [ObservableProperty]
    private CashboxShiftRowViewModel? activeShift;

    /// <summary>
    /// Amounts are kept as text and parsed by the language service. The closing, cash-out and
    /// cash-in texts go back to "0" after a successful command, but the opening text keeps its
    /// value.
    /// </summary>
    [ObservableProperty]
    private string openingBalanceText = "0";

    [ObservableProperty]
    private string closingBalanceText = "0";

    [ObservableProperty]
    private string cashOutText = "0";

    [ObservableProperty]
    private string cashOutReason = "";

    [ObservableProperty]
    private string cashInText = "0";

    [ObservableProperty]
    private string cashInReason = "";

    /// <summary>
    /// Set around every service call. OnIsBusyChanged then disables all commands, so a second click
    /// cannot start an overlapping call.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    // ─── Denomination: 1000 ───
    [ObservableProperty] private int count1000;
    // ─── Denomination: 500 ───
    [ObservableProperty] private int count500;
    // ─── Denomination: 200 ───
    [ObservableProperty] private int count200;
    // ─── Denomination: 100 ───
    [ObservableProperty] private int count100;
    // ─── Denomination: 50 ───
    [ObservableProperty] private int count50;
    // ─── Denomination: 20 ───
    [ObservableProperty] private int count20;
    // ─── Denomination: 10 ───
    [ObservableProperty] private int count10;
    // ─── Denomination: 5 ───
    [ObservableProperty] private int count5;
    // ─── Denomination: 2 ───
    [ObservableProperty] private int count2;
    // ─── Denomination: 1 ───
    [ObservableProperty] private int count1;

    /// <summary>
    /// Sums count times face value in decimal, for example 2×1000 + 3×50 + 4×1 = 2154.
    /// </summary>
    public decimal CalculatedDenominationTotal =>
        (decimal)Count1000 * 1000m +
        (decimal)Count500 * 500m +
        (decimal)Count200 * 200m +
        (decimal)Count100 * 100m +
        (decimal)Count50 * 50m +
        (decimal)Count20 * 20m +
        (decimal)Count10 * 10m +
        (decimal)Count5 * 5m +
        (decimal)Count2 * 2m +
        (decimal)Count1 * 1m;

    /// <summary>
    /// Uses the N2 format under the current culture, so 2154 shows with group separators and two
    /// decimals after the taka sign.
    /// </summary>
    public string CalculatedDenominationTotalText => $"৳ {CalculatedDenominationTotal:N2}";

    /// <summary>
    /// The two computed properties have no backing field, so the toolkit raises no change event for
    /// them. Each OnCountXChanged calls this so bindings re-read the total.
    /// </summary>
    private void RefreshDenominationTotal()
    {
        OnPropertyChanged(nameof(CalculatedDenominationTotal));
        OnPropertyChanged(nameof(CalculatedDenominationTotalText));
    }

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private string errorMessage = "";

    /// <summary>
    /// Filled in place by LoadAsync, so bound views keep the same collection instance.
    /// </summary>
    public ObservableCollection<CashboxShiftRowViewModel> RecentShifts { get; } = new();

    public CashboxViewModel(IShiftManagementService shiftService,
        ICurrentUserService currentUserService,
        ILanguageService languageService,
        IPrintingService printingService,
        IDatabaseBackupService backupService,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _shiftService = shiftService;
        _currentUserService = currentUserService;
        _languageService = languageService;
        _printingService = printingService;
        _backupService = backupService;
        _configuration = configuration;
        // An empty property name tells bindings that every property changed. Title, Subtitle,
        // Labels and the rest are re-read in the new language.
        _languageService.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    public string Title => _languageService.Translate("Cashbox");
    public string Subtitle => _languageService.Translate("Cashbox subtitle");
    /// <summary>
    /// The whole translation table, so the view can bind labels by key.
    /// </summary>
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasActiveShift => ActiveShift != null;

    /// <summary>
    /// Without permission it only sets the error and loads nothing. Otherwise RefreshAsync checks
    /// the permission again and loads.
    /// </summary>
    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!CanAccessCashbox)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to access the cashbox.");
            return;
        }

        await RefreshAsync(cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureCanAccessCashbox())
        {
            return;
        }

        ErrorMessage = "";
        StatusMessage = "";
        IsBusy = true;
        try
        {
            await LoadAsync(cancellationToken);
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

    [RelayCommand(CanExecute = nameof(CanOpenShift))]
    private async Task OpenShiftAsync(CancellationToken cancellationToken)
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanAccessCashbox())
        {
            return;
        }

        if (_currentUserService.UserId is not Guid userId)
        {
            ErrorMessage = _languageService.Translate("No signed-in cashier found.");
            return;
        }

        var amount = _languageService.ParseDecimal(OpeningBalanceText);
        if (amount == null || amount < 0)
        {
            ErrorMessage = _languageService.Translate("Enter a valid opening cash amount.");
            return;
        }

        IsBusy = true;
        try
        {
            // The decimal amount is passed as typed, whereas cash-out and cash-in pass paisa. The
            // reload that follows makes ActiveShift non-null, which disables Open and enables
            // Close.
            await _shiftService.OpenShiftAsync(userId, _currentUserService.DisplayName ?? _languageService.Translate("Cashier"), amount.Value, cancellationToken);
            StatusMessage = _languageService.Translate("Cashbox shift opened.");
            await LoadAsync(cancellationToken);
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

    [RelayCommand(CanExecute = nameof(CanCloseShift))]
    private async Task CloseShiftAsync(CancellationToken cancellationToken)
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanAccessCashbox())
        {
            return;
        }

        // The shift is closed by the PosShiftId of the loaded row, not by user. A row without that
        // link is refused before any call.
        if (ActiveShift?.PosShiftId is not Guid posShiftId)
        {
            ErrorMessage = _languageService.Translate("Active POS shift link was not found.");
            return;
        }

        var amount = _languageService.ParseDecimal(ClosingBalanceText);
        if (amount == null || amount < 0)
        {
            ErrorMessage = _languageService.Translate("Enter the physical cash counted in drawer.");
            return;
        }

        IsBusy = true;
        try
        {
            // If closing throws, the outer catch reports it and the backup step is skipped.
            await _shiftService.CloseShiftAsync(posShiftId, amount.Value, cancellationToken);
            
            string? usbPath = _configuration["Backup:UsbAutoBackupPath"];
            // A backup is attempted only when the key is set and the folder exists at this moment.
            // Otherwise only the plain closed status is shown.
            if (!string.IsNullOrWhiteSpace(usbPath) && Directory.Exists(usbPath))
            {
                // The local clock gives a new name each second, so a backup at a different second
                // never overwrites an earlier one. The name pattern is
                // TorreNex_ShiftClose_20240131_174502.zip.
                string backupFileName = $"TorreNex_ShiftClose_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
                string backupFilePath = Path.Combine(usbPath, backupFileName);
                try
                {
                    await _backupService.CreateBackupAsync(backupFilePath, cancellationToken);
                    StatusMessage = string.Format(_languageService.Translate("Shift closed. Backup saved to {0}."), usbPath);
                }
                catch
                {
                    StatusMessage = _languageService.Translate("Shift closed.");
                }
            }
            else
            {
                StatusMessage = _languageService.Translate("Cashbox shift closed.");
            }
            
            // Reset only after a successful close, so a failed close keeps the counted amount the
            // user entered.
            ClosingBalanceText = "0";
            await LoadAsync(cancellationToken);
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

    [RelayCommand(CanExecute = nameof(CanRecordCashOut))]
    private async Task RecordCashOutAsync(CancellationToken cancellationToken)
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanAccessCashbox())
        {
            return;
        }

        if (_currentUserService.UserId is not Guid userId)
        {
            ErrorMessage = _languageService.Translate("No signed-in cashier found.");
            return;
        }

        var amount = _languageService.ParseDecimal(CashOutText);
        // Cash-out needs a strictly positive amount, unlike the opening balance, which allows
        // zero.
        if (amount == null || amount <= 0)
        {
            ErrorMessage = _languageService.Translate("Enter a valid cash-out amount.");
            return;
        }

        IsBusy = true;
        try
        {
            // The amount goes over as whole paisa through ToPaisa. A blank reason is replaced by a
            // translated default, and other reasons are trimmed.
            await _shiftService.RecordCashOutAsync(
                userId,
                ToPaisa(amount.Value),
                string.IsNullOrWhiteSpace(CashOutReason) ? _languageService.Translate("Manual cash out") : CashOutReason.Trim(),
                cancellationToken);

            CashOutText = "0";
            CashOutReason = "";
            StatusMessage = _languageService.Translate("Cash-out recorded.");
            await LoadAsync(cancellationToken);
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
    /// Shares the cash-out CanExecute, so recording cash-in also needs an active shift and no
    /// running call.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRecordCashOut))]
    private async Task RecordCashInAsync(CancellationToken cancellationToken)
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!EnsureCanAccessCashbox())
        {
            return;
        }

        if (_currentUserService.UserId is not Guid userId)
        {
            ErrorMessage = _languageService.Translate("No signed-in cashier found.");
            return;
        }

        var amount = _languageService.ParseDecimal(CashInText);
        if (amount == null || amount <= 0)
        {
            ErrorMessage = _languageService.Translate("Enter a valid cash-in amount.");
            return;
        }

        IsBusy = true;
        try
        {
            // Same conversion and reason handling as cash-out.
            await _shiftService.RecordCashInAsync(
                userId,
                ToPaisa(amount.Value),
                string.IsNullOrWhiteSpace(CashInReason) ? _languageService.Translate("Manual cash in") : CashInReason.Trim(),
                cancellationToken);

            CashInText = "0";
            CashInReason = "";
            StatusMessage = _languageService.Translate("Cash-in recorded.");
            await LoadAsync(cancellationToken);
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
    private void UseDenominationTotal()
    {
        ClosingBalanceText = CalculatedDenominationTotal.ToString("F2");
    }

    /// <summary>
    /// With no signed-in user ActiveShift becomes null. The recent list is loaded either way,
    /// asking the service for 30 rows. Exceptions go to the calling command's catch.
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        var current = _currentUserService.UserId is Guid userId
            ? await _shiftService.GetCurrentCashboxShiftAsync(userId, cancellationToken)
            : null;
        ActiveShift = current is null ? null : CashboxShiftRowViewModel.From(current);

        // The list is cleared before the recent rows are awaited, so a failed fetch leaves it
        // empty.
        RecentShifts.Clear();
        foreach (var row in await _shiftService.GetRecentCashboxShiftsAsync(30, cancellationToken))
        {
            RecentShifts.Add(CashboxShiftRowViewModel.From(row));
        }
    }

    /// <summary>
    /// Re-read on every use, so a permission change takes effect on the next check.
    /// </summary>
    private bool CanAccessCashbox => _currentUserService.HasPermission("pos.access");

    private bool CanRefresh() => !IsBusy && CanAccessCashbox;

    private bool CanOpenShift() => !IsBusy && CanAccessCashbox && ActiveShift == null;

    private bool CanCloseShift() => !IsBusy && CanAccessCashbox && ActiveShift != null;

    private bool CanRecordCashOut() => !IsBusy && CanAccessCashbox && ActiveShift != null;

    /// <summary>
    /// Returns whether access is allowed and, when it is not, sets the permission error as a side
    /// effect.
    /// </summary>
    private bool EnsureCanAccessCashbox()
    {
        if (CanAccessCashbox)
        {
            return true;
        }

        ErrorMessage = _languageService.Translate("You do not have permission to access the cashbox.");
        return false;
    }

    /// <summary>
    /// Multiplies by 100 and rounds half away from zero, for example 12.345 gives 1234.5, which
    /// rounds to 1235 paisa.
    /// </summary>
    private static long ToPaisa(decimal amount)
        => decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// RefreshCommand is not notified here because CanRefresh does not depend on ActiveShift.
    /// </summary>
    partial void OnActiveShiftChanged(CashboxShiftRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasActiveShift));
        OpenShiftCommand.NotifyCanExecuteChanged();
        CloseShiftCommand.NotifyCanExecuteChanged();
        RecordCashOutCommand.NotifyCanExecuteChanged();
        RecordCashInCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every CanExecute includes !IsBusy, so all five commands are re-evaluated.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OpenShiftCommand.NotifyCanExecuteChanged();
        CloseShiftCommand.NotifyCanExecuteChanged();
        RecordCashOutCommand.NotifyCanExecuteChanged();
        RecordCashInCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// HasStatus and HasError are computed, so each message change must raise them by hand.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    // Auto-calc: update CalculatedDenominationTotal on every denomination change
    partial void OnCount1000Changed(int value) => RefreshDenominationTotal();
    partial void OnCount500Changed(int value) => RefreshDenominationTotal();
    partial void OnCount200Changed(int value) => RefreshDenominationTotal();
    partial void OnCount100Changed(int value) => RefreshDenominationTotal();
    partial void OnCount50Changed(int value) => RefreshDenominationTotal();
    partial void OnCount20Changed(int value) => RefreshDenominationTotal();
    partial void OnCount10Changed(int value) => RefreshDenominationTotal();
    partial void OnCount5Changed(int value) => RefreshDenominationTotal();
    partial void OnCount2Changed(int value) => RefreshDenominationTotal();
    partial void OnCount1Changed(int value) => RefreshDenominationTotal();
}
