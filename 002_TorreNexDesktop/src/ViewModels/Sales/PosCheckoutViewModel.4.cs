using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class PosCheckoutViewModel : ObservableObject, IWorkspacePage
{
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

    partial void OnProductSearchTextChanged(string value)
    {
        // Cancelling the previous token makes each keystroke restart the 300 ms wait, so only the
        // last text typed within that window triggers a search.
        _productSearchCts?.Cancel();
        _productSearchCts = new CancellationTokenSource();
        var token = _productSearchCts.Token;
        
        _ = DebounceProductSearchAsync(token);
    }

    /// <summary>
    /// Totals are recalculated on customer change because the loyalty redemption and related
    /// amounts depend on which customer is attached.
    /// </summary>
    partial void OnSelectedCustomerChanged(CustomerLookupViewModel? value)
    {
        RecalculateTotals();
    }

    partial void OnCustomerSearchTextChanged(string value)
    {
        // Same debounce as the product search: a pending customer search is dropped when more text
        // arrives within 300 ms.
        _customerSearchCts?.Cancel();
        _customerSearchCts = new CancellationTokenSource();
        var token = _customerSearchCts.Token;

        _ = DebounceCustomerSearchAsync(token);
    }

    partial void OnSelectedDiscountModeChanged(LocalizedOption? value)
    {
        OnPropertyChanged(nameof(DiscountMode));
        RecalculateTotals();
    }

    partial void OnDiscountTextChanged(string value) => RecalculateTotals();

    partial void OnAmountReceivedTextChanged(string value) => RecalculateTotals();

    partial void OnRedeemPointsTextChanged(string value) => RecalculateTotals();

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));
}
