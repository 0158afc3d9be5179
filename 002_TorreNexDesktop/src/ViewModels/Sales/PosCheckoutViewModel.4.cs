using TorreNex.Application.Common.Configuration;
using TorreNex.Application.Common.PointOfSale;
using TorreNex.Application.Common.Tax;
using TorreNex.Application.DTOs.Sales;
using TorreNex.Desktop.Infrastructure;
using TorreNex.Desktop.Services;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Enums;
using TorreNex.Domain.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Net.Http;
using System.Net.Http.Json;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class PosCheckoutViewModel : ObservableObject, IWorkspacePage
{
    [ObservableProperty]
    private PaymentMethodOptionViewModel? selectedPaymentMethod;

    /// <summary>
    /// The Is*Selected flags are computed from SelectedPaymentMethod and have no backing fields, so
    /// the view only re-reads them when they are raised here.
    /// </summary>
    partial void OnSelectedPaymentMethodChanged(PaymentMethodOptionViewModel? value)
    {
        OnPropertyChanged(nameof(IsCashSelected));
        OnPropertyChanged(nameof(IsCardSelected));
        OnPropertyChanged(nameof(IsMobileBankingSelected));
        OnPropertyChanged(nameof(IsCreditSelected));
        OnPropertyChanged(nameof(IsBankTransferSelected));
    }

    [ObservableProperty]
    private string productSearchText = string.Empty;

    partial void OnProductSearchTextChanged(string value)
    {
        // Cancelling the previous token makes each keystroke restart the 300 ms wait, so only the
        // last text typed within that window triggers a filter pass.
        _productSearchCts?.Cancel();
        _productSearchCts = new CancellationTokenSource();
        var token = _productSearchCts.Token;
        
        // The delay runs off the UI thread and the filter is marshalled back, because
        // ApplyProductFilter touches bound collections that must change on the dispatcher thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(300, token);
                await RunOnUiThreadAsync(() => ApplyProductFilter());
            }
            catch (TaskCanceledException) { }
        }, token);
    }

    [ObservableProperty]
    private CustomerLookupViewModel? selectedCustomer;

    /// <summary>
    /// Totals are recalculated on customer change because the loyalty redemption and related
    /// amounts depend on which customer is attached.
    /// </summary>
    partial void OnSelectedCustomerChanged(CustomerLookupViewModel? value)
    {
        RecalculateTotals();
    }

    [ObservableProperty]
    private string customerSearchText = string.Empty;

    partial void OnCustomerSearchTextChanged(string value)
    {
        // Same debounce as the product search: a pending customer filter is dropped when more text
        // arrives within 300 ms.
        _customerSearchCts?.Cancel();
        _customerSearchCts = new CancellationTokenSource();
        var token = _customerSearchCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(300, token);
                await RunOnUiThreadAsync(() => ApplyCustomerFilter());
            }
            catch (TaskCanceledException) { }
        }, token);
    }

    [ObservableProperty]
    private LocalizedOption? selectedDiscountMode;

    partial void OnSelectedDiscountModeChanged(LocalizedOption? value)
    {
        OnPropertyChanged(nameof(DiscountMode));
        RecalculateTotals();
    }

    [ObservableProperty] private string? discountText;
    partial void OnDiscountTextChanged(string? value) => RecalculateTotals();

    [ObservableProperty] private string amountReceivedText;
    partial void OnAmountReceivedTextChanged(string value) => RecalculateTotals();

    [ObservableProperty] private string redeemPointsText;
    partial void OnRedeemPointsTextChanged(string value) => RecalculateTotals();

    [ObservableProperty] private string quantityBuffer;

    [ObservableProperty]
    private decimal subtotal;

    [ObservableProperty]
    private decimal discountAmount;

    [ObservableProperty]
    private decimal taxAmount;

    [ObservableProperty]
    private decimal loyaltyDiscountAmount;

    [ObservableProperty]
    private decimal totalDue;

    [ObservableProperty]
    private decimal paymentAmount;

    [ObservableProperty]
    private decimal amountReceived;

    [ObservableProperty]
    private decimal changeDue;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isMobileBankingEnabled;

    [ObservableProperty]
    private bool isB2BWholesaleEnabled;

    [ObservableProperty]
    private bool isFractionalQuantitiesEnabled;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    [ObservableProperty]
    private string statusMessage = string.Empty;

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    [ObservableProperty]
    private bool isShiftOpen;

    [ObservableProperty]
    private PosShift? activeShift;

    [ObservableProperty]
    private string openingCashText = "0.00";

    [ObservableProperty]
    private string actualClosingCashText = "0.00";

    [ObservableProperty]
    private bool isSelectingBatch;

    [ObservableProperty]
    private SalesProductViewModel? pendingProduct;

    [ObservableProperty]
    private bool isClosingShift;

    /// <summary>Quick-create customer modal state.</summary>
    [ObservableProperty]
    private bool isCreatingCustomer;

    /// <summary>New customer draft name.</summary>
    [ObservableProperty]
    private string newCustomerName = string.Empty;

    /// <summary>New customer draft phone.</summary>
    [ObservableProperty]
    private string newCustomerPhone = string.Empty;

    /// <summary>New customer draft email.</summary>
    [ObservableProperty]
    private string newCustomerEmail = string.Empty;

    /// <summary>New customer draft address.</summary>
    [ObservableProperty]
    private string newCustomerAddress = string.Empty;

    /// <summary>New customer draft credit limit.</summary>
    [ObservableProperty]
    private decimal newCustomerCreditLimit;

    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        // A shift needs a real branch; a missing session or an empty BranchId stops the request
        // before anything is sent.
        if (_sessionService.CurrentSession is null || _sessionService.CurrentSession.BranchId == Guid.Empty)
        {
            ErrorMessage = "Branch context not set. Please log in again.";
            StatusMessage = string.Empty;
            return;
        }

        // Zero is accepted as a float, so a till can open empty; negative or unparseable text is
        // rejected.
        if (!decimal.TryParse(OpeningCashText, out var openingCash) || openingCash < 0)
        {
            ErrorMessage = "Enter a valid opening cash amount.";
            StatusMessage = string.Empty;
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            var session = _sessionService.CurrentSession;
            var request = new OpenPosShiftRequest(
                session.BranchId,
                openingCash,
                session.UserId,
                TerminalHelper.GetTerminalLabel(_cloudConfig));

            // State is only switched to an open shift after the API call returns, so a failure
            // leaves IsShiftOpen and ActiveShift as they were and shows the exception text.
            var shift = await _apiService.OpenPosShiftAsync(request);

            ActiveShift = shift;
            IsShiftOpen = true;
            ApplySelectedShiftBatch(shift);
            StatusMessage = $"Shift opened with ৳{openingCash:N2}.";
            // Refreshing after setting ActiveShift lets the status lookup overwrite the local
            // values with what the server holds.
            await RefreshShiftStatusAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ShowCloseShift()
    {
        // The count is only reformatted when a shift exists, for example "1,250.5" becomes
        // "1250.50"; anything that does not parse resets to "0.00".
        if (ActiveShift is not null)
        {
            // Normalize whatever the stored value is (plain number, Bengali digits or regional grouping) so the
            // textbox always starts with a parseable plain decimal string.
            ActualClosingCashText = PosLocalization.NormalizeNumericInput(ActualClosingCashText) is { Length: > 0 } cleaned
                && decimal.TryParse(cleaned, out var parsed)
                    ? parsed.ToString("0.00")
                    : "0.00";
        }

        IsClosingShift = true;
        StatusMessage = "Count your drawer and enter the actual amount to close the shift.";
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private void CloseRegister()
    {
        Log.Information("Closing POS register state");
        IsSelectingBatch = false;
        IsClosingShift = false;
        PendingProduct = null;
        IsShiftOpen = false;
        ActiveShift = null;
        ActualClosingCashText = "0.00";
        OpeningCashText = "0.00";
        ErrorMessage = string.Empty;
        StatusMessage = "Register closed.";
        CartItems.Clear();

        // Called after CartItems.Clear so the bound subtotal, tax, due and change figures drop
        // back to match the empty basket.
        RecalculateTotals();
        
        _pageNavigationService.Navigate("PosRegisterClosed");
    }
}
