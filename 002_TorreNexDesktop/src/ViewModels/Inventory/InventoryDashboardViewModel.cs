/*
 * Backs the inventory dashboard. Each action first checks the current user's permissions. The view
 * model then queries the EF Core context for products, categories, units and stock ledger rows,
 * and turns one page of products into observable rows plus summary metrics. InitializeAsync loads
 * the category filters and then calls RefreshAsync, the single path that rebuilds the feature
 * summary, the metrics and the current page. IsBusy guards RefreshAsync, so commands that set
 * IsBusy themselves must clear it before calling RefreshAsync. Quantities are integers scaled by
 * MicroUnit, and money is in minor units divided by 100 for display.
 */
using System.Collections.ObjectModel;
using static System.Environment;
using System.Text.Json;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Application.Printing;
using TorreNex.Application.Sync;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Desktop.Services;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed partial class InventoryDashboardViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// Ledger quantities are stored as integers in millionths, so 2_500_000 micro units means 2.5
    /// units.
    /// </summary>
    private const int MicroUnit = 1_000_000;
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly IWorkspaceNavigationService _navigationService;
    private readonly ICsvDataService _csvService;
    private readonly IProductCatalogService _productCatalog;
    private readonly ILanguageService _languageService;
    private readonly IPrintingService _printingService;
    private readonly IPrintPreviewService _printPreviewService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Holds only the rows of the current page, rebuilt on every refresh.
    /// </summary>
    public ObservableCollection<ProductCatalogRowViewModel> Products { get; } = new();
    /// <summary>
    /// The first entry is always the "All categories" item with a null Id, followed by categories
    /// sorted by name.
    /// </summary>
    public ObservableCollection<LookupItemViewModel> CategoryFilters { get; } = new();

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private LookupItemViewModel? selectedCategoryFilter;

    [ObservableProperty]
    private ProductCatalogRowViewModel? selectedProduct;

    [ObservableProperty]
    private int totalProducts;

    [ObservableProperty]
    private int lowStockAlerts;

    [ObservableProperty]
    private decimal totalInventoryValue;

    [ObservableProperty]
    private int pageNumber = 1;

    [ObservableProperty]
    private int pageSize = 25;

    [ObservableProperty]
    private int totalPages = 1;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string featureSummary = string.Empty;

    public string Title => _languageService.Translate("Inventory");
    public string Subtitle => _languageService.Translate("Inventory subtitle");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();

    public InventoryDashboardViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        IWorkspaceNavigationService navigationService,
        ICsvDataService csvService,
        IProductCatalogService productCatalog,
        ILanguageService languageService,
        IPrintingService printingService,
        IPrintPreviewService printPreviewService,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _featureGate = featureGate;
        _navigationService = navigationService;
        _csvService = csvService;
        _productCatalog = productCatalog;
        _languageService = languageService;
        _printingService = printingService;
        _printPreviewService = printPreviewService;
        _currentUserService = currentUserService;
        // An empty property name tells bindings that every property changed, so Title, Subtitle
        // and Labels re-read their translated text after a language switch.
        _languageService.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        // On denial the categories and products stay unloaded and StatusMessage shows the
        // translated refusal.
        if (!EnsurePermission("inventory.view", "You do not have permission to view inventory.")) return;
        await LoadCategoriesAsync(cancellationToken);
        await RefreshAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        if (!EnsurePermission("inventory.view", "You do not have permission to view inventory.")) return;
        // A new search may match fewer pages, so it restarts at page one; RefreshProductPageAsync
        // would also clamp an out-of-range page.
        PageNumber = 1;
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // A refresh already in flight wins and this call does nothing. Callers that hold IsBusy
        // themselves must reset it first, or their refresh is silently skipped.
        if (IsBusy)
            return;

        if (!EnsurePermission("inventory.view", "You do not have permission to view inventory."))
            return;

        IsBusy = true;
        StatusMessage = string.Empty;
        try
        {
            // Runs feature summary, metrics and product page in that order; an exception in any
            // step skips the later ones and its message becomes the status.
            FeatureSummary = BuildFeatureSummary(await _featureGate.GetSnapshotAsync(cancellationToken));
            await RefreshMetricsAsync(cancellationToken);
            await RefreshProductPageAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoPreviousPage))]
    private async Task PreviousPageAsync()
    {
        // Repeats the CanExecute rule so a direct invocation on page one cannot move to page zero.
        if (PageNumber <= 1)
            return;
        PageNumber--;
        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanGoNextPage))]
    private async Task NextPageAsync()
    {
        if (PageNumber >= TotalPages)
            return;
        PageNumber++;
        await RefreshAsync();
    }

    [RelayCommand]
    private void OpenStockIntelligence()
    {
        // Either permission is enough; the denial message is shown only when the user has neither.
        if (!EnsureAnyPermission(["inventory.view", "reports.view"], "You do not have permission to view inventory intelligence."))
            return;
        _navigationService.NavigateTo("stock-intelligence");
    }

    [RelayCommand]
    private void AddProduct()
    {
        if (!EnsurePermission("inventory.edit", "You do not have permission to edit inventory items."))
            return;
        _navigationService.NavigateTo("product-editor");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProduct))]
    private void EditProduct()
    {
        if (SelectedProduct is not null)
        {
            if (!EnsurePermission("inventory.edit", "You do not have permission to edit inventory items."))
                return;
            // The selected row's Id is passed as the navigation parameter so the editor opens that
            // product.
            _navigationService.NavigateTo("product-editor", SelectedProduct.Id);
        }
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        if (!EnsurePermission("inventory.view", "You do not have permission to view inventory."))
            return;

        var saveFileDialog = new SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = GetFolderPath(SpecialFolder.MyDocuments),
            FileName = "products_export.csv"
        };

        // ShowDialog returns a nullable bool; false or null means the user cancelled, and nothing
        // is exported.
        if (saveFileDialog.ShowDialog() == true)
        {
            try
            {
                IsBusy = true;
                // No refresh follows, since exporting does not change the data shown.
                await _csvService.ExportProductsAsync(saveFileDialog.FileName);
                StatusMessage = _languageService.Translate("Products exported successfully.");
            }
            catch (Exception ex)
            {
                StatusMessage = _languageService.Translate("Export failed") + ": " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProduct))]
    private async Task DeleteSelectedProductAsync()
    {
        if (SelectedProduct is null)
        {
            return;
        }

        if (!EnsurePermission("inventory.delete", "You do not have permission to delete inventory items."))
            return;

        try
        {
            IsBusy = true;
            // Re-reads the entity by Id from the database. A product removed since the page loaded
            // ends with the not-found message.
            var product = await _db.Products.FirstOrDefaultAsync(x => x.Id == SelectedProduct.Id);
            if (product is null)
            {
                StatusMessage = _languageService.Translate("Product was not found.");
                return;
            }

            // The cast to long? lets a product with no ledger rows sum to null, which
            // GetValueOrDefault turns into a zero balance.
            var stockBalance = await _db.StockLedgerEntries
                .AsNoTracking()
                .Where(x => x.ProductId == product.Id)
                .SumAsync(x => (long?)x.QuantityMicroUnits);
            // Any non-zero net balance, positive or negative, blocks deletion.
            if (stockBalance.GetValueOrDefault() != 0)
            {
                StatusMessage = _languageService.Translate("Product has stock on hand and cannot be deleted.");
                return;
            }

            // The row is kept and only flagged, so the product is hidden and inactive rather than
            // removed from the table.
            product.IsDeleted = true;
            product.IsActive = false;
            await _db.SaveChangesAsync();
            // Tells the product catalog service to drop its cached data so other views see the
            // removal.
            _productCatalog.Invalidate();
            // Cleared before the refresh because RefreshAsync returns at once while IsBusy is
            // true; the finally block clears it again either way.
            IsBusy = false;
            await RefreshAsync();
            // Set after the refresh because RefreshAsync empties StatusMessage when it starts.
            StatusMessage = _languageService.Translate("Product moved to recycle bin.");
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        if (!EnsurePermission("inventory.edit", "You do not have permission to edit inventory items."))
            return;

        var openFileDialog = new OpenFileDialog
        {
            Title = _languageService.Translate("Import Products CSV"),
            Filter = "CSV Files (*.csv)|*.csv",
            CheckFileExists = true,
            InitialDirectory = GetFolderPath(SpecialFolder.MyDocuments)
        };

        if (openFileDialog.ShowDialog() == true)
        {
            try
            {
                IsBusy = true;
                // The CSV service does the parsing and saving; any exception it throws lands in
                // the catch below with a translated prefix.
                await _csvService.ImportProductsAsync(openFileDialog.FileName);
                // Same ordering as delete: IsBusy must be false before RefreshAsync, and the
                // success message must come after it.
                IsBusy = false;
                await RefreshAsync();
                StatusMessage = _languageService.Translate("Products imported successfully.");
            }
            catch (Exception ex)
            {
                StatusMessage = _languageService.Translate("Import failed") + ": " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProduct))]
    private async Task PrintBarcodeAsync()
    {
        if (SelectedProduct is null)
        {
            return;
        }

        if (!EnsurePermission("inventory.view", "You do not have permission to view inventory."))
            return;

        try
        {
            IsBusy = true;
            // A product that no longer exists ends the command quietly, with no status message.
            var product = await _db.Products.FindAsync(SelectedProduct.Id);
            if (product is null)
            {
                return;
            }

            // The sticker price comes from the tier named "Retail" and the product's base price
            // row with no variant. A missing tier or price row gives a price of 0.
            var retailTier = await _db.PriceTiers.AsNoTracking().FirstOrDefaultAsync(x => x.Name == "Retail");
            var priceMinor = retailTier is null
                ? 0L
                : await _db.ProductPrices
                    .AsNoTracking()
                    .Where(x => x.ProductId == product.Id &&
                                x.PriceTierId == retailTier.Id &&
                                x.ProductVariantId == null)
                    .Select(x => x.PricePaisa)
                    .FirstOrDefaultAsync();

            // Falls back to the SKU when the product has no usable primary barcode.
            var barcodeValue = string.IsNullOrWhiteSpace(product.PrimaryBarcode) ? product.Sku : product.PrimaryBarcode;
            // The price is converted from minor units, so 12,550 becomes 125.50. The sheet is laid
            // out 3 columns by 8 rows with a single copy of this product.
            var document = new BarcodeStickerDocument(
                _languageService.Translate("Company Name"),
                [
                    new BarcodeStickerItemDocument(product.Sku, product.Name, barcodeValue, priceMinor / 100m, Copies: 1)
                ],
                Columns: 3,
                Rows: 8);

            var result = await _printingService.GenerateBarcodeStickerSheetAsync(document);
            // The generated sheet goes to the preview service, not straight to a printer.
            _printPreviewService.PreviewDocument(result);
            StatusMessage = _languageService.Translate("Barcode stickers generated.");
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProduct))]
    private void ReceiveStock()
    {
        if (SelectedProduct is not null)
        {
            if (!EnsurePermission("inventory.stock.adjust", "You do not have permission to adjust stock."))
                return;
            _navigationService.NavigateTo("stock-entry", SelectedProduct.Id);
        }
    }

    partial void OnSelectedProductChanged(ProductCatalogRowViewModel? value)
    {
        // Each of these four commands uses HasSelectedProduct as its CanExecute, so they must be
        // re-evaluated whenever the selection changes.
        EditProductCommand.NotifyCanExecuteChanged();
        ReceiveStockCommand.NotifyCanExecuteChanged();
        DeleteSelectedProductCommand.NotifyCanExecuteChanged();
        PrintBarcodeCommand.NotifyCanExecuteChanged();
    }

    partial void OnPageNumberChanged(int value)
    {
        // Both paging commands depend on PageNumber and TotalPages, so a change to either
        // re-evaluates both.
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    partial void OnTotalPagesChanged(int value)
    {
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    private bool HasSelectedProduct() => SelectedProduct is not null;
    private bool CanGoPreviousPage() => PageNumber > 1;
    private bool CanGoNextPage() => PageNumber < TotalPages;

    private async Task LoadCategoriesAsync(CancellationToken cancellationToken)
    {
        // The null-Id "All categories" entry is what makes RefreshProductPageAsync skip the
        // category filter.
        CategoryFilters.Clear();
        CategoryFilters.Add(new LookupItemViewModel(null, _languageService.Translate("All categories")));

        var categories = await _db.Categories.AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new LookupItemViewModel(x.Id, x.Name))
            .ToListAsync(cancellationToken);

        foreach (var category in categories)
            CategoryFilters.Add(category);

        // Keeps an existing selection and only falls back to the first entry ("All categories")
        // when nothing is selected yet.
        SelectedCategoryFilter ??= CategoryFilters.FirstOrDefault();
    }

    private async Task RefreshMetricsAsync(CancellationToken cancellationToken)
    {
        // Counts every product in the set, not just those matching the current search or category.
        TotalProducts = await _db.Products.AsNoTracking().CountAsync(cancellationToken);
        // Groups all ledger entries by product in the database. Value is the sum of micro-unit
        // quantity times unit cost in minor units, so it carries both scales.
        var stockRows = await _db.StockLedgerEntries
            .AsNoTracking()
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                ProductId = group.Key,
                Quantity = group.Sum(x => x.QuantityMicroUnits),
                Value = group.Sum(x => x.QuantityMicroUnits * x.UnitCostPaisa)
            })
            .ToListAsync(cancellationToken);
        var products = await _db.Products
            .AsNoTracking()
            .Select(x => new { x.Id, x.DynamicAttributesJson })
            .ToListAsync(cancellationToken);

        var stockByProduct = stockRows.ToDictionary(x => x.ProductId);
        // A product is flagged when its JSON reorderLevel is positive and stock is at or below it.
        // With reorderLevel 5 and a ledger sum of 3_000_000, 3 ≤ 5 counts. A product with no
        // ledger rows has quantity 0, so any positive reorder level flags it.
        LowStockAlerts = products.Count(product =>
        {
            var quantity = stockByProduct.TryGetValue(product.Id, out var row)
                ? row.Quantity / (decimal)MicroUnit
                : 0m;
            var reorderLevel = TryReadDecimal(product.DynamicAttributesJson, "reorderLevel");
            return reorderLevel > 0m && quantity <= reorderLevel;
        });
        // Value is divided by MicroUnit and then by 100: 2_000_000 micro units at 1,250 minor
        // units gives 2_500_000_000, which becomes 2,500 and then 25.00. Products whose net
        // quantity is zero add nothing even if their Value is not zero.
        TotalInventoryValue = stockRows
            .Sum(row => row.Quantity == 0 ? 0m : row.Value / (decimal)MicroUnit / 100m);
    }

    private async Task RefreshProductPageAsync(CancellationToken cancellationToken)
    {
        var query = _db.Products.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Wraps the trimmed text in % so LIKE matches it anywhere in SKU, name or barcode.
            var search = $"%{SearchText.Trim()}%";
            query = query.Where(x =>
                EF.Functions.Like(x.Sku, search) ||
                EF.Functions.Like(x.Name, search) ||
                (x.PrimaryBarcode != null && EF.Functions.Like(x.PrimaryBarcode, search)));
        }

        var categoryId = SelectedCategoryFilter?.Id;
        if (categoryId.HasValue)
            query = query.Where(x => x.CategoryId == categoryId.Value);

        var totalCount = await query.CountAsync(cancellationToken);
        // For example, 51 matches with a page size of 25 give ceiling(2.04) = 3 pages. Zero
        // matches still give one page, so paging never reaches zero.
        TotalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (double)PageSize));
        // Pulls the page back into range when a narrower filter leaves fewer pages; the change
        // hook updates the paging commands.
        PageNumber = Math.Clamp(PageNumber, 1, TotalPages);

        // Ordering by name before Skip/Take keeps the page boundaries stable from one refresh to
        // the next.
        var products = await query
            .OrderBy(x => x.Name)
            .Skip((PageNumber - 1) * PageSize)
            .Take(PageSize)
            .Select(x => new
            {
                x.Id,
                x.Sku,
                x.PrimaryBarcode,
                x.Name,
                x.CategoryId,
                x.BaseUnitId,
                x.IsActive
            })
            .ToListAsync(cancellationToken);

        // All categories and units are loaded into lookups on each refresh to resolve names and
        // symbols for the page rows.
        var categories = await _db.Categories.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
        var units = await _db.Units.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Symbol, cancellationToken);
        var productIds = products.Select(x => x.Id).ToList();
        // Unlike the metrics query, this one sums stock only for the products on the current page.
        var stockRows = await _db.StockLedgerEntries
            .AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                ProductId = group.Key,
                Quantity = group.Sum(x => x.QuantityMicroUnits),
                Value = group.Sum(x => x.QuantityMicroUnits * x.UnitCostPaisa)
            })
            .ToListAsync(cancellationToken);
        var stockByProduct = stockRows.ToDictionary(x => x.ProductId);

        Products.Clear();
        foreach (var product in products)
        {
            var quantity = stockByProduct.TryGetValue(product.Id, out var stock)
                ? stock.Quantity / (decimal)MicroUnit
                : 0m;
            // Average unit cost is Value / Quantity / 100, so the micro-unit scale cancels:
            // 2_500_000_000 / 2_000_000 = 1,250, giving 12.50. A product with no ledger row or
            // zero net quantity gets a cost of 0.
            var cost = stock is null || stock.Quantity == 0
                ? 0m
                : stock.Value / (decimal)stock.Quantity / 100m;

            // Missing categories show the translated "Uncategorized", unknown units show "-", and
            // line value is quantity times average cost.
            Products.Add(new ProductCatalogRowViewModel(
                product.Id,
                product.Sku,
                product.PrimaryBarcode,
                product.Name,
                product.CategoryId is { } productCategoryId && categories.TryGetValue(productCategoryId, out var categoryName)
                    ? categoryName
                    : _languageService.Translate("Uncategorized"),
                units.TryGetValue(product.BaseUnitId, out var unitSymbol) ? unitSymbol : "-",
                quantity,
                cost,
                quantity * cost,
                product.IsActive));
        }
    }

    private string BuildFeatureSummary(IReadOnlyDictionary<FeatureKey, bool> flags)
    {
        // Only enabled flags are listed; keys without a translation entry here fall back to the
        // enum name.
        var enabled = flags
            .Where(x => x.Value)
            .Select(x => x.Key switch
            {
                FeatureKey.ExpiryDateTracking => _languageService.Translate("Expiry"),
                FeatureKey.SerialWarrantyTracking => _languageService.Translate("Serial/Warranty"),
                FeatureKey.MultipleGodowns => _languageService.Translate("Godowns"),
                FeatureKey.FractionalQuantities => _languageService.Translate("Fractional Qty"),
                FeatureKey.B2BWholesaleBilling => _languageService.Translate("B2B"),
                _ => x.Key.ToString()
            })
            .ToList();

        // With no enabled features, the summary reads as the translated "Core inventory only".
        return enabled.Count == 0
            ? _languageService.Translate("Core inventory only")
            : string.Join(", ", enabled);
    }

    /// <summary>
    /// Reads a numeric attribute from free-form JSON. A number or a numeric string is accepted,
    /// while null or blank JSON, JSON that is not an object, a missing property, another value
    /// kind, or malformed JSON all yield 0.
    /// </summary>
    private static decimal TryReadDecimal(string? json, string propertyName)
    {
        try
        {
            // Null or blank input is parsed as an empty object, so it reaches the missing-property
            // path rather than throwing. TryGetProperty throws on a root that is not an object.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(propertyName, out var element))
                return 0m;

            // A number too large for decimal, or a string that does not parse under the current
            // culture, falls through to 0.
            return element.ValueKind switch
            {
                JsonValueKind.Number when element.TryGetDecimal(out var value) => value,
                JsonValueKind.String when decimal.TryParse(element.GetString(), out var value) => value,
                _ => 0m
            };
        }
        catch (JsonException)
        {
            return 0m;
        }
    }

    /// <summary>
    /// The message argument is a translation key, and the translated text becomes the status before
    /// the caller aborts.
    /// </summary>
    private bool EnsurePermission(string permissionKey, string messageKey)
    {
        if (_currentUserService.HasPermission(permissionKey))
            return true;

        StatusMessage = _languageService.Translate(messageKey);
        return false;
    }

    private bool EnsureAnyPermission(IEnumerable<string> permissionKeys, string messageKey)
    {
        // Any stops at the first permission the user holds, so the order of keys does not change
        // the result.
        if (permissionKeys.Any(_currentUserService.HasPermission))
            return true;

        StatusMessage = _languageService.Translate(messageKey);
        return false;
    }
}
