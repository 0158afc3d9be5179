/*
 * Runs the point-of-sale checkout screen. It holds cart, payment, customer, discount and shift
 * state in observable properties and collections that the view binds to, and builds localized
 * labels through Translate. InitializeAsync does its work in a fixed order: it clears the
 * messages, stops if CanAccessPos is false, reads a feature snapshot into flags, refreshes labels,
 * checks the user's open shift, then loads customers, products and parked orders. Opening a shift
 * needs permission, a user session and a non-negative parsed cash amount. Average unit cost is a
 * quantity-weighted mean over stock ledger entries, in paisa.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Customers;
using TorreNex.Application.Printing;
using TorreNex.Application.Sync;
using TorreNex.Application.Localization;
using TorreNex.Desktop.Services;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Configuration;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class PosCheckoutViewModel :
    ObservableObject,
    IWorkspacePage
{
    /// <summary>
    /// Scale of one whole unit in micro units, so a quantity of 2.5 would be 2,500,000 at this
    /// scale.
    /// </summary>
    private const int MicroUnit = 1_000_000;

    /// <summary>
    /// Queried directly for stock ledger totals in GetAverageUnitCostPaisaAsync, with tracking
    /// turned off.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly IPrintingService _printingService;
    private readonly IWorkspaceNavigationService _navigationService;
    private readonly IShiftManagementService _shiftService;
    private readonly ICurrentUserService _userService;
    private readonly IProductCatalogService _productCatalog;
    private readonly ISalesSyncService _salesSyncService;
    private readonly ILanSyncSettings _lanSyncSettings;
    private readonly ICustomerAccountService _customerAccountService;
    private readonly ILanguageService _languageService;
    private readonly IParkedOrderService _parkedOrderService;
    private readonly IDispatcherService _dispatcherService;
    /// <summary>
    /// A plain field with no change notification; it stays false until InitializeAsync reads the
    /// ThermalPrinting flag from the feature snapshot.
    /// </summary>
    private bool _isThermalPrintingEnabled;
    private CancellationTokenSource? _productSearchCts;
    private CancellationTokenSource? _customerSearchCts;

    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property, such as
    /// SelectedCartLine, that raises change notifications for the view.
    /// </summary>
    [ObservableProperty]
    private CartLineViewModel? selectedCartLine;

    [ObservableProperty]
    private PaymentMethodOptionViewModel? selectedPaymentMethod;

    [ObservableProperty]
    private SalesProductViewModel? selectedProductTile;

    [ObservableProperty]
    private CustomerLookupViewModel? selectedCustomer;

    [ObservableProperty]
    private LocalizedOption? selectedDiscountMode;

    /// <summary>
    /// Money figures shown on the screen; RemainingBalance is derived from TotalDue and the
    /// AppliedPayments collection.
    /// </summary>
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
    private bool isShiftOpen;

    /// <summary>
    /// Set by CheckShiftStatusAsync and OpenShiftAsync, and IsShiftOpen follows whether it is null.
    /// </summary>
    [ObservableProperty]
    private PosShift? activeShift;

    [ObservableProperty]
    private bool isSelectingBatch;

    [ObservableProperty]
    private SalesProductViewModel? pendingProduct;

    /// <summary>
    /// Switched on by ShowCloseShift and CloseRegister, and off by CancelCloseShift.
    /// </summary>
    [ObservableProperty]
    private bool isClosingShift;

    [ObservableProperty]
    private bool isCreatingCustomer;

    /// <summary>
    /// Getter-only collections keep one instance bound to the view, so their contents change
    /// through Clear and Add, as LoadParkedOrdersAsync does.
    /// </summary>
    public ObservableCollection<SalesProductViewModel> ProductTiles { get; } = [];

    public ObservableCollection<CartLineViewModel> CartLines { get; } = [];

    public ObservableCollection<PaymentMethodOptionViewModel> PaymentMethods { get; } = [];

    public ObservableCollection<CustomerLookupViewModel> Customers { get; } = [];

    public ObservableCollection<LocalizedOption> DiscountModes { get; } = [];

    public ObservableCollection<ParkedOrder> ParkedOrders { get; } = [];

    public ObservableCollection<AppliedPaymentViewModel> AppliedPayments { get; } = [];

    public ObservableCollection<ProductBatchDto> AvailableBatches { get; } = [];

    [ObservableProperty]
    private string productSearchText = string.Empty;

    [ObservableProperty]
    private string customerSearchText = string.Empty;

    /// <summary>
    /// Raw user input kept as text and parsed later; OpeningCashText, for example, goes through the
    /// language service's ParseDecimal.
    /// </summary>
    [ObservableProperty]
    private string discountText = "0";

    [ObservableProperty]
    private string amountReceivedText = "0";

    [ObservableProperty]
    private string redeemPointsText = "0";

    [ObservableProperty]
    private string quantityBuffer = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string openingCashText = "0";

    [ObservableProperty]
    private string actualClosingCashText = "0";

    [ObservableProperty]
    private string newCustomerName = string.Empty;

    [ObservableProperty]
    private string newCustomerPhone = string.Empty;

    [ObservableProperty]
    private string newCustomerEmail = string.Empty;

    [ObservableProperty]
    private string newCustomerAddress = string.Empty;

    /// <summary>
    /// Default credit limit offered in the new-customer form.
    /// </summary>
    [ObservableProperty]
    private decimal newCustomerCreditLimit = 10000;

    public PosCheckoutViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        IPrintingService printingService,
        IWorkspaceNavigationService navigationService,
        IShiftManagementService shiftService,
        ICurrentUserService userService,
        IProductCatalogService productCatalog,
        ISalesSyncService salesSyncService,
        ILanSyncSettings lanSyncSettings,
        ICustomerAccountService customerAccountService,
        ILanguageService languageService,
        IParkedOrderService parkedOrderService,
        IDispatcherService dispatcherService)
    {
        _db = db;
        _featureGate = featureGate;
        _printingService = printingService;
        _navigationService = navigationService;
        _shiftService = shiftService;
        _userService = userService;
        _productCatalog = productCatalog;
        _salesSyncService = salesSyncService;
        _lanSyncSettings = lanSyncSettings;
        _customerAccountService = customerAccountService;
        _languageService = languageService;
        _parkedOrderService = parkedOrderService;
        _dispatcherService = dispatcherService;

        // Rebuilds the localized labels each time the language service reports a change.
        _languageService.LanguageChanged += (_, _) => RefreshLocalizedLabels();

        // Fills DiscountModes during construction, before InitializeAsync runs.
        BuildDiscountModes();
    }

    public string Title => Translate("POS");

    /// <summary>
    /// In client mode the subtitle names the server URL; otherwise it shows the standalone text.
    /// </summary>
    public string Subtitle => _lanSyncSettings.IsClientMode
        ? string.Format(Translate("Fast retail checkout connected to {0}"), _lanSyncSettings.ServerUrl)
        : Translate("Fast retail checkout optimized for touch and barcode scanners");

    public static string SelectedRegisterName => Environment.MachineName;

    public string ShortcutsLabel => Translate("Shortcuts");

    /// <summary>
    /// The whole translation dictionary, exposed so that bindings can look up keys directly.
    /// </summary>
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();

    /// <summary>
    /// Computed from the collection without automatic notification, so LoadParkedOrdersAsync raises
    /// the change by hand after it reloads.
    /// </summary>
    public bool HasParkedOrders => ParkedOrders.Count > 0;

    public string SalesLabel => Translate("Sales");

    public string CustomerLabel => Translate("Customer");

    public string PaymentLabel => Translate("Payment");

    public string CheckoutLabel => Translate("Checkout");

    public string TotalLabel => Translate("Total");

    public string SubtotalLabel => Translate("Subtotal");

    public string DiscountLabel => Translate("Discount");

    public string DueLabel => Translate("Due");

    public string ChangeDueLabel => Translate("Change due");

    public string AmountReceivedLabel => Translate("Amount received");

    public string ItemLabel => Translate("Item");

    public string QtyLabel => Translate("Qty");

    public string RateLabel => Translate("Rate");

    public string LineTotalLabel => Translate("Total");

    public string DiscountValueLabel => Translate("Discount value");

    public string ExactLabel => Translate("Exact");

    public string QuantityPadLabel => Translate("Quantity Pad");

    public string ApplyQuantityLabel => Translate("Apply Quantity");

    public string CustomerSearchHint => Translate("Customer / phone");

    public string ProductSearchHint => Translate("Search products");

    public string RedeemPointsLabel => Translate("Redeem points");

    public string OpenRegisterLabel => Translate("Open Register");

    public string StartShiftLabel => Translate("Start Shift");

    public string CancelLabel => Translate("Cancel");

    public string CloseShiftLabel => Translate("Close Shift");

    public string ExpectedCashLabel => Translate("Expected Cash in Drawer");

    public string ActualCashLabel => Translate("Physical Cash Counted");

    public string ScannerHintLabel => Translate("Scanner input is accepted anywhere on this screen");

    public string ShiftOpeningNotice => Translate("You must open a shift with an initial cash amount before you can use the POS.");

    public string ShiftClosingNotice => Translate("Entering the actual cash will calculate the discrepancy and generate the Z-Report.");

    /// <summary>
    /// The getter compares the selected key. The setter acts only on true, so a control turning
    /// false never clears the selection; a true value looks up the "Cash" option and selects it.
    /// </summary>
    public bool IsCashSelected
    {
        get => SelectedPaymentMethod?.Key == "Cash";
        set { if (value) SelectPaymentMethod(PaymentMethods.FirstOrDefault(x => x.Key == "Cash")!); }
    }

    public bool IsCardSelected
    {
        get => SelectedPaymentMethod?.Key == "Card";
        set { if (value) SelectPaymentMethod(PaymentMethods.FirstOrDefault(x => x.Key == "Card")!); }
    }

    public bool IsMobileBankingSelected
    {
        get => SelectedPaymentMethod?.Key == "MobileBanking";
        set { if (value) SelectPaymentMethod(PaymentMethods.FirstOrDefault(x => x.Key == "MobileBanking")!); }
    }

    public bool IsCreditSelected
    {
        get => SelectedPaymentMethod?.Key == "Credit";
        set { if (value) SelectPaymentMethod(PaymentMethods.FirstOrDefault(x => x.Key == "Credit")!); }
    }

    public bool IsBankTransferSelected
    {
        get => SelectedPaymentMethod?.Key == "BankTransfer";
        set { if (value) SelectPaymentMethod(PaymentMethods.FirstOrDefault(x => x.Key == "BankTransfer")!); }
    }

    /// <summary>
    /// Falls back to "Flat" when no discount mode is selected.
    /// </summary>
    public string DiscountMode => SelectedDiscountMode?.Key ?? "Flat";

    /// <summary>
    /// Clamped at zero: with TotalDue 500 and payments of 300 and 250, the difference is -50, and
    /// the result is 0.
    /// </summary>
    public decimal RemainingBalance => Math.Max(0m, TotalDue - AppliedPayments.Sum(x => x.Amount));

    /// <summary>
    /// N2 formats with two decimals in the current culture, so 1234.5 becomes "1,234.50" where a
    /// comma groups thousands.
    /// </summary>
    public string RemainingBalanceText => $"{Translate("Remaining")}: ৳ {RemainingBalance:N2}";

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        // Clears messages from any earlier visit before the new checks run.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        // Without permission, nothing is loaded and the collections keep whatever they held
        // before.
        if (!CanAccessPos)
        {
            ErrorMessage = Translate("You do not have permission to access the POS.");
            return;
        }

        // A feature missing from the snapshot counts as disabled, because TryGetValue must succeed
        // and the stored value must also be true.
        var featureStates = await _featureGate.GetSnapshotAsync(cancellationToken);
        IsMobileBankingEnabled = featureStates.TryGetValue(FeatureKey.MobileBankingPayments, out var mobileBankingEnabled) && mobileBankingEnabled;
        IsB2BWholesaleEnabled = featureStates.TryGetValue(FeatureKey.B2BWholesaleBilling, out var b2bEnabled) && b2bEnabled;
        IsFractionalQuantitiesEnabled = featureStates.TryGetValue(FeatureKey.FractionalQuantities, out var fractionalEnabled) && fractionalEnabled;
        _isThermalPrintingEnabled = featureStates.TryGetValue(FeatureKey.ThermalPrinting, out var thermalPrintingEnabled) && thermalPrintingEnabled;
        
        RefreshLocalizedLabels();

        // Steps run one after another: shift status first, then customers, products and parked
        // orders.
        await CheckShiftStatusAsync(cancellationToken);

        await LoadCustomersAsync(cancellationToken);
        await LoadProductsAsync(cancellationToken);
        // This load takes no cancellation token, unlike the two loads before it.
        await LoadParkedOrdersAsync();
    }

    private async Task LoadParkedOrdersAsync()
    {
        // Clearing first means a reload replaces the list instead of appending duplicates.
        ParkedOrders.Clear();
        var orders = await _parkedOrderService.GetParkedOrdersAsync();
        foreach (var order in orders)
        {
            ParkedOrders.Add(order);
        }
        OnPropertyChanged(nameof(HasParkedOrders));
    }

    private async Task CheckShiftStatusAsync(CancellationToken cancellationToken)
    {
        // With no user id, ActiveShift and IsShiftOpen keep their previous values.
        if (_userService.UserId is Guid userId)
        {
            ActiveShift = await _shiftService.GetCurrentOpenShiftAsync(userId, cancellationToken);
            IsShiftOpen = ActiveShift is not null;
        }
    }

    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        // The command can run on its own, outside InitializeAsync, so the permission check is
        // repeated here.
        if (!CanAccessPos) { ErrorMessage = Translate("You do not have permission to access the POS."); return; }

        if (_userService.UserId is not Guid userId)
        {
            ErrorMessage = Translate("No active user session found.");
            return;
        }

        // A null parse result or a negative value is rejected, and zero is accepted: "-5" fails,
        // while "0" opens a shift with an empty drawer.
        if (_languageService.ParseDecimal(OpeningCashText) is not { } openingCash || openingCash < 0)
        {
            ErrorMessage = Translate("Please enter a valid opening cash amount.");
            return;
        }

        try
        {
            // IsBusy is set inside try, so the finally block always clears it, even when the
            // service throws.
            IsBusy = true;
            // "Cashier" is used as the display name when the user has none.
            var shift = await _shiftService.OpenShiftAsync(userId, _userService.DisplayName ?? "Cashier", openingCash);
            ActiveShift = shift;
            IsShiftOpen = true;
            StatusMessage = Translate("Register opened successfully.");
        }
        catch (Exception exception)
        {
            // On failure only the message is shown; ActiveShift and IsShiftOpen keep their
            // previous values.
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ShowCloseShift()
    {
        IsClosingShift = true;
        // Each time the close dialog opens, the counted cash resets to "0".
        ActualClosingCashText = "0";
    }

    [RelayCommand]
    private void CloseRegister() => ShowCloseShift();

    [RelayCommand]
    private void CancelCloseShift()
    {
        IsClosingShift = false;
    }

    [RelayCommand]
    private void ShowShortcuts() => StatusMessage = Translate("F2: Add Product, F5: Checkout, F8: Clear Cart");

    [RelayCommand]
    private void ClearSearch() => ProductSearchText = string.Empty;

    private async Task<long> GetAverageUnitCostPaisaAsync(Guid productId)
    {
        // Filters by product, groups, and sums both quantity and quantity times cost in the
        // database; FirstOrDefaultAsync gives null when the product has no entries.
        var totals = await _db.StockLedgerEntries
            .AsNoTracking()
            .Where(x => x.ProductId == productId)
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                Quantity = group.Sum(x => x.QuantityMicroUnits),
                WeightedCost = group.Sum(x => x.QuantityMicroUnits * x.UnitCostPaisa)
            })
            .FirstOrDefaultAsync();
        // Guards the division: no entries, or entries that net to zero quantity, give a cost of 0.
        if (totals is null || totals.Quantity == 0)
            return 0;
        // Integer division truncates. Take 2,000,000 micro units at 100 paisa plus 1,000,000 at
        // 130: that gives 330,000,000 divided by 3,000,000, which is 110.
        return totals.WeightedCost / totals.Quantity;
    }

    /// <summary>
    /// Lightweight records for query projections and parked-order line data, nested inside this
    /// view model.
    /// </summary>
    private sealed record ProductProjection(Guid Id, string Sku, string? PrimaryBarcode, string Name, Guid BaseUnitId, string DynamicAttributesJson);
    private record ParkedOrderLineDto(Guid ProductId, string Sku, string Name, string UnitSymbol, decimal UnitPrice, decimal Quantity, Guid? BatchId, string? BatchNo);
}
