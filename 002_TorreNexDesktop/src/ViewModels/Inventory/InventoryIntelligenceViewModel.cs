/*
 * Backs a workspace page that loads an inventory-intelligence snapshot (stock alerts, expiry risk,
 * sales velocity and purchase recommendations) and lets the user export it or jump to related
 * editors. InitializeAsync and the Refresh command check the user's permission, build options from
 * three text thresholds, ask the intelligence service for a snapshot and copy its counters and
 * lists into bindable properties and collections. The export commands turn the loaded collections
 * into a five-table document and hand it to the PDF or Excel service after a save dialog.
 * Selection changes re-evaluate the navigation commands, and message changes re-raise the
 * HasStatus and HasError flags.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Inventory;
using TorreNex.Application.Localization;
using TorreNex.Application.Printing;
using TorreNex.Application.Reports;
using TorreNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed partial class InventoryIntelligenceViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// Services are supplied by the constructor and kept for the life of the page; the language
    /// service is also subscribed to so translated properties refresh.
    /// </summary>
    private readonly IInventoryIntelligenceService _inventoryIntelligenceService;
    private readonly IPrintingService _printingService;
    private readonly IExcelReportExportService _excelReportExportService;
    private readonly IWorkspaceNavigationService _navigationService;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// These collections are created once and refilled in place by Replace, so bindings attached to
    /// them keep working across refreshes.
    /// </summary>
    public ObservableCollection<LowStockAlertItem> LowStockAlerts { get; } = [];
    public ObservableCollection<ExpiryAlertItem> ExpiryAlerts { get; } = [];
    public ObservableCollection<StockVelocityItem> FastMovingItems { get; } = [];
    public ObservableCollection<StockVelocityItem> SlowMovingItems { get; } = [];
    public ObservableCollection<PurchaseRecommendationItem> PurchaseRecommendations { get; } = [];

    /// <summary>
    /// The threshold texts are bound to user input and only parsed when a refresh builds options;
    /// anything that is not a positive integer falls back to the same default shown here.
    /// </summary>
    [ObservableProperty]
    private string nearExpiryDaysText = "30";

    [ObservableProperty]
    private string salesVelocityDaysText = "30";

    [ObservableProperty]
    private string deadStockDaysText = "90";

    /// <summary>
    /// The counters below are overwritten only by ApplySnapshot, so they keep the last successful
    /// refresh when a later one fails.
    /// </summary>
    [ObservableProperty]
    private int totalActiveProducts;

    [ObservableProperty]
    private int lowStockCount;

    [ObservableProperty]
    private int outOfStockCount;

    [ObservableProperty]
    private int expiryRiskCount;

    [ObservableProperty]
    private int expiredBatchCount;

    [ObservableProperty]
    private int slowMovingCount;

    [ObservableProperty]
    private int deadStockCount;

    [ObservableProperty]
    private decimal suggestedPurchaseValue;

    /// <summary>
    /// Holds local time, converted from the snapshot's UTC timestamp.
    /// </summary>
    [ObservableProperty]
    private DateTime? generatedAt;

    /// <summary>
    /// Changing either selection triggers the partial handlers near the end, which re-query
    /// CanExecute for the matching pair of navigation commands.
    /// </summary>
    [ObservableProperty]
    private LowStockAlertItem? selectedLowStockAlert;

    [ObservableProperty]
    private PurchaseRecommendationItem? selectedPurchaseRecommendation;

    /// <summary>
    /// Used as a re-entry guard by RefreshAsync; exports do not set or check it.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private string errorMessage = "";

    public InventoryIntelligenceViewModel(
        IInventoryIntelligenceService inventoryIntelligenceService,
        IPrintingService printingService,
        IExcelReportExportService excelReportExportService,
        IWorkspaceNavigationService navigationService,
        ILanguageService languageService,
        ICurrentUserService currentUserService)
    {
        _inventoryIntelligenceService = inventoryIntelligenceService;
        _printingService = printingService;
        _excelReportExportService = excelReportExportService;
        _navigationService = navigationService;
        _languageService = languageService;
        _currentUserService = currentUserService;
        // On a language change, raises change notifications for the three translated properties so
        // bindings re-read them; the subscription lasts as long as the language service holds the
        // handler.
        _languageService.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(Labels));
        };
    }

    public string Title => _languageService.Translate("Stock Intelligence");
    public string Subtitle => _languageService.Translate("Low stock, expiry risk, stock velocity and purchase recommendations");
    /// <summary>
    /// Returns the whole translation dictionary so the view can look up labels by key.
    /// </summary>
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();
    /// <summary>
    /// These flags are derived, so they only update because OnStatusMessageChanged and
    /// OnErrorMessageChanged raise them explicitly.
    /// </summary>
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Without permission, only an error is shown and no snapshot is requested, so all counters
    /// stay at zero and collections stay empty.
    /// </summary>
    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!CanViewInventoryIntelligence)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to view inventory intelligence.");
            return;
        }

        await RefreshAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // A refresh already in progress makes a second call return silently rather than queue
        // another snapshot build.
        if (IsBusy)
        {
            return;
        }

        if (!CanViewInventoryIntelligence)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to view inventory intelligence.");
            return;
        }

        // Messages are cleared before IsBusy is set so a stale error does not stay visible while
        // the new snapshot loads.
        ErrorMessage = "";
        StatusMessage = "";
        IsBusy = true;

        try
        {
            InventoryIntelligenceOptions options = BuildOptions();
            InventoryIntelligenceSnapshot snapshot = await _inventoryIntelligenceService.BuildSnapshotAsync(options, cancellationToken);
            ApplySnapshot(snapshot);
            // GeneratedAt was just set by ApplySnapshot, so the message shows the snapshot's local
            // time in a 12-hour form such as "hh:mm AM".
            StatusMessage = $"Stock intelligence refreshed at {GeneratedAt:dd-MMM-yyyy hh:mm tt}.";
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            // Always cleared, so a failed or cancelled refresh does not block later ones.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        await ExportAsync(asPdf: true);
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        await ExportAsync(asPdf: false);
    }

    /// <summary>
    /// The null-forgiving access below depends on this CanExecute check, which stays current
    /// because OnSelectedLowStockAlertChanged notifies the command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedLowStockProduct))]
    private void EditSelectedProduct()
    {
        // Passes the selected product id as the navigation parameter to the product editor route.
        _navigationService.NavigateTo("product-editor", SelectedLowStockAlert!.ProductId);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedLowStockProduct))]
    private void ReceiveSelectedStock()
    {
        _navigationService.NavigateTo("stock-entry", SelectedLowStockAlert!.ProductId);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedRecommendedProduct))]
    private void EditRecommendedProduct()
    {
        _navigationService.NavigateTo("product-editor", SelectedPurchaseRecommendation!.ProductId);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedRecommendedProduct))]
    private void ReceiveRecommendedStock()
    {
        _navigationService.NavigateTo("stock-entry", SelectedPurchaseRecommendation!.ProductId);
    }

    private bool HasSelectedLowStockProduct()
    {
        return SelectedLowStockAlert is not null;
    }

    private bool HasSelectedRecommendedProduct()
    {
        return SelectedPurchaseRecommendation is not null;
    }

    /// <summary>
    /// Each threshold is parsed independently, so "45", "0" and "abc" yield 45, 30 and 30 for
    /// near-expiry days.
    /// </summary>
    private InventoryIntelligenceOptions BuildOptions()
    {
        return new InventoryIntelligenceOptions(
            NearExpiryDays: ParsePositiveInt(NearExpiryDaysText, fallback: 30),
            SalesVelocityDays: ParsePositiveInt(SalesVelocityDaysText, fallback: 30),
            DeadStockDays: ParsePositiveInt(DeadStockDaysText, fallback: 90),
            500);
    }

    /// <summary>
    /// Copies scalar counters first, then refills each list; the timestamp is turned from UTC to
    /// local time before it is stored.
    /// </summary>
    private void ApplySnapshot(InventoryIntelligenceSnapshot snapshot)
    {
        GeneratedAt = snapshot.GeneratedAtUtc.ToLocalTime();
        TotalActiveProducts = snapshot.TotalActiveProducts;
        LowStockCount = snapshot.LowStockCount;
        OutOfStockCount = snapshot.OutOfStockCount;
        ExpiryRiskCount = snapshot.ExpiryRiskCount;
        ExpiredBatchCount = snapshot.ExpiredBatchCount;
        SlowMovingCount = snapshot.SlowMovingCount;
        DeadStockCount = snapshot.DeadStockCount;
        SuggestedPurchaseValue = snapshot.SuggestedPurchaseValue;

        Replace(LowStockAlerts, snapshot.LowStockAlerts);
        Replace(ExpiryAlerts, snapshot.ExpiryAlerts);
        Replace(FastMovingItems, snapshot.FastMovingItems);
        Replace(SlowMovingItems, snapshot.SlowMovingItems);
        Replace(PurchaseRecommendations, snapshot.PurchaseRecommendations);
    }

    /// <summary>
    /// Messages are cleared and permission is checked before the dialog opens; cancelling the
    /// dialog returns with both messages empty.
    /// </summary>
    private async Task ExportAsync(bool asPdf)
    {
        ErrorMessage = "";
        StatusMessage = "";

        if (!CanViewInventoryIntelligence)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to export inventory intelligence.");
            return;
        }

        try
        {
            // The document is built before the save dialog opens, so it reflects the collections
            // as loaded at that moment.
            ReportExportDocument document = BuildExportDocument();
            string extension = asPdf ? "pdf" : "xlsx";
            string filter = asPdf ? "PDF Files (*.pdf)|*.pdf" : "Excel Workbook (*.xlsx)|*.xlsx";
            string? outputPath = ShowSaveFileDialog("Inventory Intelligence", extension, filter);
            if (outputPath is null)
            {
                return;
            }

            // PDF goes to the printing service and Excel to the export service; both return the
            // same result type so one status line covers either.
            PrintedDocumentResult result = asPdf
                ? await _printingService.GenerateReportPdfAsync(document, outputPath)
                : await _excelReportExportService.ExportReportAsync(document, outputPath);

            StatusMessage = $"{result.Message} {result.OutputPath}";
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }

    /// <summary>
    /// The suggested name is the sanitized title, an underscore, a yyyyMMdd_HHmm local timestamp
    /// and the extension, so the title used here becomes "Inventory_Intelligence_" followed by the
    /// stamp.
    /// </summary>
    private static string? ShowSaveFileDialog(string reportTitle, string extension, string filter)
    {
        string fileName = $"{SanitizeFileName(reportTitle)}_{DateTime.Now:yyyyMMdd_HHmm}.{extension.TrimStart('.')}";
        var dialog = new SaveFileDialog
        {
            Title = $"Save {reportTitle}",
            Filter = filter,
            DefaultExt = "." + extension.TrimStart('.'),
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = fileName
        };

        // ShowDialog returns a nullable bool; only an explicit true yields a path, and false or
        // null means the user cancelled.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Invalid file-name characters become underscores, then spaces do too, so "Inventory
    /// Intelligence" becomes "Inventory_Intelligence"; whitespace-only input returns "report".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        string sanitized = new(value.Select(x => invalidChars.Contains(x) ? '_' : x).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "report" : sanitized.Replace(' ', '_');
    }

    private ReportExportDocument BuildExportDocument()
    {
        // Both the title and the filter line are translated, but the filter line carries only the
        // generation time, not the threshold values.
        string title = _languageService.Translate("Inventory Intelligence");
        string filters = $"{_languageService.Translate("Generated")}: {DateTime.Now:dd-MMM-yyyy hh:mm tt}";

        // Produces five tables in a fixed order from the currently bound collections; an empty
        // collection still yields a table with headers and no rows. Quantities use three decimals,
        // days of cover one, and a missing last-sold date shows as blank in the fast table but as
        // a translated "Never" in the slow table.
        return new ReportExportDocument(
            title,
            filters,
            DateTime.Now,
            [
                new ReportExportTable(
                    _languageService.Translate("Low Stock Alerts"),
                    new[] { _languageService.Translate("SKU"), _languageService.Translate("Product"), _languageService.Translate("Category"), _languageService.Translate("Stock"), _languageService.Translate("Reorder"), _languageService.Translate("Shortage"), _languageService.Translate("Average Cost"), _languageService.Translate("Value"), _languageService.Translate("Severity") },
                    LowStockAlerts.Select(x => (IReadOnlyList<string>)new[] { x.Sku, x.ProductName, x.CategoryName, $"{x.StockOnHand:N3} {x.UnitSymbol}", $"{x.ReorderLevel:N3}", $"{x.ShortageQuantity:N3}", FormatMoney(x.AverageCost), FormatMoney(x.StockValue), _languageService.Translate(x.Severity) }).ToList()),
                new ReportExportTable(
                    _languageService.Translate("Purchase Recommendations"),
                    new[] { _languageService.Translate("SKU"), _languageService.Translate("Product"), _languageService.Translate("Stock"), _languageService.Translate("Recommended Qty"), _languageService.Translate("Average Cost"), _languageService.Translate("Estimated Cost"), _languageService.Translate("Reason") },
                    PurchaseRecommendations.Select(x => (IReadOnlyList<string>)new[] { x.Sku, x.ProductName, $"{x.StockOnHand:N3} {x.UnitSymbol}", $"{x.RecommendedQuantity:N3}", FormatMoney(x.AverageCost), FormatMoney(x.EstimatedCost), _languageService.Translate(x.Reason) }).ToList()),
                new ReportExportTable(
                    _languageService.Translate("Expiry Risk"),
                    new[] { _languageService.Translate("SKU"), _languageService.Translate("Product"), _languageService.Translate("Batch"), _languageService.Translate("Expiry"), _languageService.Translate("Days"), _languageService.Translate("Batch Stock"), _languageService.Translate("Severity") },
                    ExpiryAlerts.Select(x => (IReadOnlyList<string>)new[] { x.Sku, x.ProductName, x.BatchNo, x.ExpiryDate?.ToString("dd-MMM-yyyy", CultureInfo.CurrentCulture) ?? "", x.DaysToExpire?.ToString(CultureInfo.CurrentCulture) ?? "", x.BatchStock.ToString("N3"), _languageService.Translate(x.Severity) }).ToList()),
                new ReportExportTable(
                    _languageService.Translate("Fast Moving Stock"),
                    new[] { _languageService.Translate("SKU"), _languageService.Translate("Product"), _languageService.Translate("Category"), _languageService.Translate("Stock"), _languageService.Translate("Sold"), _languageService.Translate("Avg Daily Sales"), _languageService.Translate("Days Cover"), _languageService.Translate("Last Sold") },
                    FastMovingItems.Select(x => (IReadOnlyList<string>)new[] { x.Sku, x.ProductName, x.CategoryName, $"{x.StockOnHand:N3} {x.UnitSymbol}", x.SoldQuantity.ToString("N3"), x.AverageDailySales.ToString("N3"), x.DaysOfCover.ToString("N1"), x.LastSoldAtUtc?.ToLocalTime().ToString("dd-MMM-yyyy", CultureInfo.CurrentCulture) ?? "" }).ToList()),
                new ReportExportTable(
                    _languageService.Translate("Slow and Dead Stock"),
                    new[] { _languageService.Translate("SKU"), _languageService.Translate("Product"), _languageService.Translate("Category"), _languageService.Translate("Stock"), _languageService.Translate("Sold"), _languageService.Translate("Avg Daily Sales"), _languageService.Translate("Last Sold"), _languageService.Translate("Class") },
                    SlowMovingItems.Select(x => (IReadOnlyList<string>)new[] { x.Sku, x.ProductName, x.CategoryName, $"{x.StockOnHand:N3} {x.UnitSymbol}", x.SoldQuantity.ToString("N3"), x.AverageDailySales.ToString("N3"), x.LastSoldAtUtc?.ToLocalTime().ToString("dd-MMM-yyyy", CultureInfo.CurrentCulture) ?? _languageService.Translate("Never"), _languageService.Translate(x.MovementClass) }).ToList())
            ]);
    }

    /// <summary>
    /// Clearing and re-adding keeps the same collection instance but raises a reset followed by one
    /// add notification per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
    {
        target.Clear();
        foreach (T item in source)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Parsing uses the current culture and allows a leading sign and surrounding whitespace, so
    /// "-5" parses but still fails the positive check and returns the fallback.
    /// </summary>
    private static int ParsePositiveInt(string value, int fallback)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out int parsed) && parsed > 0
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Formats with two decimals in the current culture behind a fixed "BDT" prefix, so 1234.5
    /// becomes "BDT 1,234.50" under a culture using comma grouping.
    /// </summary>
    private static string FormatMoney(decimal value)
    {
        return $"BDT {value:N2}";
    }

    /// <summary>
    /// Either permission alone is enough to view, refresh and export.
    /// </summary>
    private bool CanViewInventoryIntelligence => _currentUserService.HasPermission("inventory.view") ||
                                                 _currentUserService.HasPermission("reports.view");

    /// <summary>
    /// The value argument is unused; only the CanExecute state of the two low-stock commands is
    /// refreshed.
    /// </summary>
    partial void OnSelectedLowStockAlertChanged(LowStockAlertItem? value)
    {
        EditSelectedProductCommand.NotifyCanExecuteChanged();
        ReceiveSelectedStockCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedPurchaseRecommendationChanged(PurchaseRecommendationItem? value)
    {
        EditRecommendedProductCommand.NotifyCanExecuteChanged();
        ReceiveRecommendedStockCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Raises HasStatus so visibility bindings update whenever the message is set or cleared.
    /// </summary>
    partial void OnStatusMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasStatus));
    }

    partial void OnErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasError));
    }
}
