/*
 * Records single inventory movements as signed stock ledger rows, storing quantity as whole
 * millionths of a unit and unit cost as whole paisa. InitializeAsync checks the stock-adjust
 * permission and reads the feature switches, then loads products and, when multiple godowns are
 * on, godowns. Choosing a godown reloads its racks in the background. SaveAsync validates the form
 * and, for a Negative Adjustment, checks the on-hand total; it then resolves the location, batch
 * and serial inside one database transaction and adds the ledger row. Each product's JSON
 * attributes decide which tracking fields are required and supply warranty defaults.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Application.Sync;
using TorreNex.Desktop.Services;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed partial class StockEntryViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// Scale for stored quantities: 1.25 units is kept as 1,250,000, and a ledger sum divided by
    /// this gives units back.
    /// </summary>
    private const int MicroUnit = 1_000_000;
    /// <summary>
    /// Fallback godown and rack, used when multiple godowns is off. LoadGodownsAsync leaves this
    /// godown name out of the picker list.
    /// </summary>
    private const string DefaultGodownName = "Default Location";
    private const string DefaultRackCode = "MAIN";
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly IWorkspaceNavigationService _navigationService;
    private readonly IProductCatalogService _productCatalog;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Lets only one rack query run at a time against the shared context; see
    /// LoadRacksForSelectedGodownAsync.
    /// </summary>
    private readonly SemaphoreSlim _rackLoadGate = new(1, 1);

    [ObservableProperty] private string _subtitle = "";

    /// <summary>
    /// Filled in place by UpdateLabels. A Dictionary raises no change events, so a language change
    /// is announced through the empty-name property notification instead.
    /// </summary>
    public Dictionary<string, string> Labels { get; } = new();
    public ObservableCollection<ProductLookupItemViewModel> Products { get; } = [];
    /// <summary>
    /// These untranslated names are the values that SaveAsync and the availability check compare
    /// against, for example "Negative Adjustment".
    /// </summary>
    public ObservableCollection<string> MovementTypes { get; } = ["Purchase Receive", "Opening Balance", "Positive Adjustment", "Negative Adjustment"];
    public ObservableCollection<LookupItemViewModel> Godowns { get; } = [];
    public ObservableCollection<RackLookupItemViewModel> Racks { get; } = [];

    [ObservableProperty] private ProductLookupItemViewModel? selectedProduct;
    [ObservableProperty] private string selectedMovementType = "Purchase Receive";
    [ObservableProperty] private string quantityText = "1";
    [ObservableProperty] private string unitCostText = "0";
    [ObservableProperty] private string referenceNo = "";
    [ObservableProperty] private string batchNo = "";
    [ObservableProperty] private DateTime? expiryDate;
    [ObservableProperty] private string serialNumber = "";
    /// <summary>
    /// Starts at today so that a product's warranty months can fill in WarrantyEndDate without the
    /// user first entering a start date.
    /// </summary>
    [ObservableProperty] private DateTime? warrantyStartDate = DateTime.Today;
    [ObservableProperty] private DateTime? warrantyEndDate;
    [ObservableProperty] private LookupItemViewModel? selectedGodown;
    [ObservableProperty] private RackLookupItemViewModel? selectedRack;
    [ObservableProperty] private string newGodownName = "";
    [ObservableProperty] private string newRackCode = "";
    [ObservableProperty] private bool isMultipleGodownsEnabled;
    [ObservableProperty] private bool isFractionalQuantitiesEnabled;
    [ObservableProperty] private bool isExpiryDateTrackingEnabled;
    [ObservableProperty] private bool isSerialWarrantyTrackingEnabled;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = "";
    [ObservableProperty] private string statusMessage = "";

    /// <summary>
    /// Inputs for QuickAddProductAsync only. They are cleared after a product is created and are
    /// never part of a stock entry.
    /// </summary>
    [ObservableProperty] private string newProductSku = "";
    [ObservableProperty] private string newProductName = "";
    [ObservableProperty] private string newProductPrice = "0";

    public StockEntryViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        IWorkspaceNavigationService navigationService,
        IProductCatalogService productCatalog,
        ILanguageService languageService,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _featureGate = featureGate;
        _navigationService = navigationService;
        _productCatalog = productCatalog;
        _languageService = languageService;
        _currentUserService = currentUserService;
        UpdateLabels();
        // An empty property name tells bindings that every property changed. This refreshes
        // Labels, Title, QuantityHint and the localized movement list together after a language
        // switch.
        _languageService.LanguageChanged += (_, _) =>
        {
            UpdateLabels();
            OnPropertyChanged(string.Empty);
        };
    }

    private void UpdateLabels()
    {
        Labels.Clear();
        Labels["Stock Entry"] = _languageService.Translate("Stock Entry");
        Labels["Inventory"] = _languageService.Translate("Inventory");
        Labels["Save Stock Entry"] = _languageService.Translate("Save Stock Entry");
        Labels["Godowns enabled"] = _languageService.Translate("Godowns enabled");
        Labels["Fractions allowed"] = _languageService.Translate("Fractions allowed");
        Labels["Batch expiry enabled"] = _languageService.Translate("Batch expiry enabled");
        Labels["Serial tracking enabled"] = _languageService.Translate("Serial tracking enabled");
        Labels["Stock Movement"] = _languageService.Translate("Stock Movement");
        Labels["Product"] = _languageService.Translate("Product");
        Labels["Movement type"] = _languageService.Translate("Movement type");
        Labels["Reference no"] = _languageService.Translate("Reference no");
        Labels["Unit cost in BDT"] = _languageService.Translate("Unit cost in BDT");
        Labels["Godown and Rack"] = _languageService.Translate("Godown and Rack");
        Labels["Godown"] = _languageService.Translate("Godown");
        Labels["Rack"] = _languageService.Translate("Rack");
        Labels["New godown"] = _languageService.Translate("New godown");
        Labels["Add Godown"] = _languageService.Translate("Add Godown");
        Labels["New rack code"] = _languageService.Translate("New rack code");
        Labels["Add Rack"] = _languageService.Translate("Add Rack");
        Labels["New Product"] = _languageService.Translate("New Product");
        Labels["SKU"] = _languageService.Translate("SKU");
        Labels["Product name"] = _languageService.Translate("Product name");
        Labels["Price"] = _languageService.Translate("Price");
        Labels["Add"] = _languageService.Translate("Add");
        Labels["Batch and Expiry"] = _languageService.Translate("Batch and Expiry");
        Labels["Batch number"] = _languageService.Translate("Batch number");
        Labels["Expiry date"] = _languageService.Translate("Expiry date");
        Labels["Serial and Warranty"] = _languageService.Translate("Serial and Warranty");
        Labels["Serial number"] = _languageService.Translate("Serial number");
        Labels["Warranty start"] = _languageService.Translate("Warranty start");
        Labels["Warranty end"] = _languageService.Translate("Warranty end");
        Subtitle = _languageService.Translate("Receive stock, adjust balances, and apply enabled tracking modules");
    }

    public string Title => _languageService.Translate("Stock Entry");
    /// <summary>
    /// Builds a new collection on each read, pairing each untranslated movement name with its
    /// current translation.
    /// </summary>
    public ObservableCollection<LocalizedOption> LocalizedMovementTypes => new(MovementTypes.Select(x => new LocalizedOption(x, _languageService.Translate(x))));
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);
    public string QuantityHint => IsFractionalQuantitiesEnabled ? _languageService.Translate("Quantity, fractions allowed") : _languageService.Translate("Quantity, whole numbers only");
    /// <summary>
    /// Read again on every call, so a change in the user's permissions applies at the next command.
    /// </summary>
    private bool CanAdjustStock => _currentUserService.HasPermission("inventory.stock.adjust");

    /// <summary>
    /// Recomputes the warranty end from the newly selected product's warranty months.
    /// </summary>
    partial void OnSelectedProductChanged(ProductLookupItemViewModel? value) => ApplyProductTrackingDefaults(value);

    /// <summary>
    /// The rack reload is fired and not awaited, so Racks can be briefly empty after the godown
    /// changes. It catches its own exceptions into ErrorMessage.
    /// </summary>
    partial void OnSelectedGodownChanged(LookupItemViewModel? value) => _ = LoadRacksForSelectedGodownAsync();

    partial void OnIsFractionalQuantitiesEnabledChanged(bool value) => OnPropertyChanged(nameof(QuantityHint));

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    /// <summary>
    /// The permission check runs first; without the permission nothing is loaded and the lists stay
    /// as they were.
    /// </summary>
    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!CanAdjustStock)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to adjust stock.");
            return;
        }
        // Feature flags are loaded before products so that the product selection made during
        // LoadProductsAsync applies warranty defaults with the serial-tracking flag already set.
        await LoadFeatureStateAsync(cancellationToken);
        await LoadProductsAsync(cancellationToken);

        // A Guid parameter preselects that product. An id that is not among the active products
        // leaves SelectedProduct null.
        if (parameter is Guid productId)
            SelectedProduct = Products.FirstOrDefault(x => x.Id == productId);

        // Loading godowns sets SelectedGodown, and that change starts the rack load.
        if (IsMultipleGodownsEnabled)
            await LoadGodownsAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task QuickAddProductAsync(CancellationToken cancellationToken)
    {
        ErrorMessage = "";
        if (!_currentUserService.HasPermission("inventory.edit"))
        {
            ErrorMessage = _languageService.Translate("You do not have permission to edit inventory items.");
            return;
        }
        var sku = NewProductSku.Trim();
        var name = NewProductName.Trim();
        // Unparseable price text becomes 0, so a product can be created with a zero retail price.
        var price = _languageService.ParseDecimal(NewProductPrice) ?? 0;
        if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(name))
        {
            ErrorMessage = _languageService.Translate("SKU and Name are required for new product.");
            return;
        }

        try
        {
            if (await _db.Products.AnyAsync(x => x.Sku == sku, cancellationToken))
            {
                ErrorMessage = _languageService.Translate("Another product already uses this SKU.");
                return;
            }

            // Takes whichever unit the query returns first as the base unit, because no unit is
            // chosen on this form.
            var baseUnit = await _db.Units.FirstOrDefaultAsync(cancellationToken);
            if (baseUnit is null)
            {
                ErrorMessage = _languageService.Translate("No units found. Setup inventory first.");
                return;
            }

            var product = new Product
            {
                Sku = sku,
                Name = name,
                BaseUnitId = baseUnit.Id,
                IsActive = true
            };
            _db.Products.Add(product);

            // A price row is added only when a tier named "Retail" exists. Otherwise the product
            // is saved without a price.
            var retailTier = await _db.PriceTiers.FirstOrDefaultAsync(x => x.Name == "Retail", cancellationToken);
            if (retailTier is not null)
            {
                _db.ProductPrices.Add(new ProductPrice
                {
                    ProductId = product.Id,
                    PriceTierId = retailTier.Id,
                    PricePaisa = ToPaisa(price)
                });
            }

            // The product and its retail price go to the database in one SaveChanges call, so they
            // are stored together or not at all.
            await _db.SaveChangesAsync(cancellationToken);

            NewProductSku = "";
            NewProductName = "";
            NewProductPrice = "0";

            // Reloads the list so the new product appears in name order, then selects it by id.
            await LoadProductsAsync(cancellationToken);
            SelectedProduct = Products.FirstOrDefault(x => x.Id == product.Id);
            StatusMessage = _languageService.Translate("Product created.");
        }
        catch (Exception ex)
        {
            // Failures such as a database error are shown to the user and are not rethrown.
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = "";
        StatusMessage = "";
        if (!CanAdjustStock)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to adjust stock.");
            return;
        }
        // Form-level checks run before IsBusy is set and before any database work.
        var validationError = Validate();
        if (validationError is not null)
        {
            ErrorMessage = validationError;
            return;
        }

        IsBusy = true;
        try
        {
            // Runs before the transaction opens and reads committed ledger rows only.
            var availabilityError = await ValidateAvailableStockForNegativeAdjustmentAsync();
            if (availabilityError is not null)
            {
                ErrorMessage = availabilityError;
                return;
            }

            await using var transaction = await _db.Database.BeginTransactionAsync();
            try
            {
                // The null-forgiving reads depend on Validate having already confirmed that both
                // texts parse.
                var quantity = _languageService.ParseDecimal(QuantityText)!.Value;
                var unitCost = _languageService.ParseDecimal(UnitCostText)!.Value;
                // The sign comes from the movement type, not from the entered text. "-5" entered
                // as a Purchase Receive is stored as +5; "5" as a Negative Adjustment is stored as
                // -5.
                var signedQuantity = SelectedMovementType == "Negative Adjustment" ? -Math.Abs(quantity) : Math.Abs(quantity);

                // When multiple godowns is off, every entry is booked to the fallback godown and
                // rack. They are created inside this transaction if missing, so a rollback also
                // removes them.
                var location = IsMultipleGodownsEnabled
                    ? (SelectedGodown!.Id!.Value, SelectedRack!.Id)
                    : await EnsureDefaultLocationAsync();

                ProductBatch? batch = null;
                // A batch is linked whenever expiry tracking is on and a batch number is typed,
                // even for products that do not require one.
                if (IsExpiryDateTrackingEnabled && !string.IsNullOrWhiteSpace(BatchNo))
                    batch = await GetOrCreateBatchAsync(SelectedProduct!.Id);

                // A Negative Adjustment takes out a unit already on record, so it books against
                // that product's existing serial; every other type brings in a new serial.
                ProductSerial? serial = null;
                if (IsSerialWarrantyTrackingEnabled && !string.IsNullOrWhiteSpace(SerialNumber))
                    serial = SelectedMovementType == "Negative Adjustment"
                        ? await _db.ProductSerials.FirstOrDefaultAsync(x => x.ProductId == SelectedProduct!.Id && x.SerialNumber == SerialNumber.Trim())
                            ?? throw new InvalidOperationException(_languageService.Translate("This serial number is not on record for this product."))
                        : await CreateSerialAsync(SelectedProduct!.Id, batch?.Id);

                // Batch, serial and default location were saved earlier in this transaction. This
                // SaveChanges adds the ledger row, and the commit makes them all permanent
                // together.
                _db.StockLedgerEntries.Add(new StockLedgerEntry
                {
                    OccurredAtUtc = DateTime.UtcNow,
                    ProductId = SelectedProduct!.Id,
                    ProductBatchId = batch?.Id,
                    ProductSerialId = serial?.Id,
                    GodownId = location.Item1,
                    RackLocationId = location.Item2,
                    QuantityMicroUnits = ToMicroUnits(signedQuantity),
                    UnitCostPaisa = ToPaisa(unitCost),
                    MovementType = SelectedMovementType,
                    SourceDocumentType = string.IsNullOrWhiteSpace(ReferenceNo) ? "ManualStockEntry" : "ManualStockEntryReference",
                    SourceDocumentId = null,
                    ReferenceNo = string.IsNullOrWhiteSpace(ReferenceNo) ? null : ReferenceNo.Trim()
                });

                await _db.SaveChangesAsync();
                await transaction.CommitAsync();
                // Invalidated only after the commit, so other screens re-read stock that is
                // actually stored.
                _productCatalog.Invalidate();
                StatusMessage = _languageService.Translate("Stock entry saved.");
                // Product, movement type and location stay selected so that several lines can be
                // entered one after another. Only the per-entry fields are cleared, and the
                // product's warranty end is filled again for the next serial.
                ResetEntryFields();
                ApplyProductTrackingDefaults(SelectedProduct);
            }
            catch (Exception ex)
            {
                // Rolls back any batch, serial or default location rows already saved in this
                // transaction, together with the ledger row.
                await transaction.RollbackAsync();
                ErrorMessage = ex.Message;
            }
        }
        catch (Exception ex)
        {
            // Catches errors from the availability check or from opening the transaction, which
            // happen outside the inner try.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddGodownAsync()
    {
        if (!CanAdjustStock)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to adjust stock.");
            return;
        }
        // Silently does nothing when godowns are disabled or the name is blank.
        if (!IsMultipleGodownsEnabled || string.IsNullOrWhiteSpace(NewGodownName))
            return;

        var name = NewGodownName.Trim();
        // An existing name is reused instead of being added a second time. Either way the list is
        // reloaded and that name is selected.
        if (!await _db.Godowns.AnyAsync(x => x.Name == name))
        {
            _db.Godowns.Add(new Godown { Name = name, IsActive = true });
            await _db.SaveChangesAsync();
        }

        NewGodownName = "";
        await LoadGodownsAsync();
        // Setting SelectedGodown triggers a rack reload for the chosen godown.
        SelectedGodown = Godowns.FirstOrDefault(x => x.Name == name);
    }

    [RelayCommand]
    private async Task AddRackAsync()
    {
        if (!CanAdjustStock)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to adjust stock.");
            return;
        }
        // Requires a selected godown with an id. Without one there is nothing to attach the rack
        // to.
        if (!IsMultipleGodownsEnabled || SelectedGodown?.Id is not Guid _ || string.IsNullOrWhiteSpace(NewRackCode))
            return;

        // Codes are stored trimmed and uppercase, so " a1" and "A1" count as the same rack within
        // one godown.
        var rackCode = NewRackCode.Trim().ToUpperInvariant();
        var godownId = SelectedGodown.Id!.Value;
        if (!await _db.RackLocations.AnyAsync(x => x.GodownId == godownId && x.Code == rackCode))
        {
            _db.RackLocations.Add(new RackLocation
            {
                GodownId = godownId,
                Code = rackCode
            });
            await _db.SaveChangesAsync();
        }

        NewRackCode = "";
        await LoadRacksForSelectedGodownAsync();
        // Selected by code after the reload, whether the rack was just created or already existed.
        SelectedRack = Racks.FirstOrDefault(x => x.Code == rackCode);
    }

    [RelayCommand]
    private void BackToInventory() => _navigationService.NavigateTo("inventory");

    private async Task LoadFeatureStateAsync(CancellationToken cancellationToken)
    {
        var snapshot = await _featureGate.GetSnapshotAsync(cancellationToken);
        // A key missing from the snapshot counts as disabled.
        IsMultipleGodownsEnabled = snapshot.TryGetValue(FeatureKey.MultipleGodowns, out var hasGodowns) && hasGodowns;
        IsFractionalQuantitiesEnabled = snapshot.TryGetValue(FeatureKey.FractionalQuantities, out var hasFractions) && hasFractions;
        IsExpiryDateTrackingEnabled = snapshot.TryGetValue(FeatureKey.ExpiryDateTracking, out var hasExpiry) && hasExpiry;
        IsSerialWarrantyTrackingEnabled = snapshot.TryGetValue(FeatureKey.SerialWarrantyTracking, out var hasSerial) && hasSerial;
    }

    private async Task LoadProductsAsync(CancellationToken cancellationToken)
    {
        Products.Clear();
        // Symbols are fetched separately and joined in memory. A product whose unit id has no
        // match shows "-".
        var unitSymbols = await _db.Units.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Symbol, cancellationToken);

        var products = await _db.Products.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new ProductLookupItemViewModel(x.Id, x.Sku, x.Name, x.BaseUnitId, "", x.DynamicAttributesJson))
            .ToListAsync(cancellationToken);

        foreach (var product in products)
            Products.Add(product with { BaseUnitSymbol = unitSymbols.TryGetValue(product.BaseUnitId, out var symbol) ? symbol : "-" });

        // Selects the first product only when none is selected, so an existing selection survives
        // a reload.
        SelectedProduct ??= Products.FirstOrDefault();
    }

    private async Task LoadGodownsAsync(CancellationToken cancellationToken = default)
    {
        Godowns.Clear();
        var godowns = await _db.Godowns.AsNoTracking()
            .Where(x => x.IsActive && x.Name != DefaultGodownName)
            .OrderBy(x => x.Name)
            .Select(x => new LookupItemViewModel(x.Id, x.Name))
            .ToListAsync(cancellationToken);

        foreach (var godown in godowns)
            Godowns.Add(godown);

        // Keeps the current selection if there is one; otherwise picks the first godown in name
        // order.
        SelectedGodown ??= Godowns.FirstOrDefault();
    }

    private async Task LoadRacksForSelectedGodownAsync(CancellationToken cancellationToken = default)
    {
        // Cleared at once so racks from the previous godown are not shown while the new ones load.
        Racks.Clear();
        if (SelectedGodown?.Id is not Guid godownId)
        {
            SelectedRack = null;
            return;
        }

        // Loads share the one context, so they run one at a time; one that ends after the godown
        // changed leaves the list to the load for the newer godown.
        await _rackLoadGate.WaitAsync(cancellationToken);
        try
        {
            var racks = await _db.RackLocations.AsNoTracking()
                .Where(x => x.GodownId == godownId)
                .OrderBy(x => x.Code)
                .Select(x => new RackLookupItemViewModel(x.Id, x.GodownId, x.Code))
                .ToListAsync(cancellationToken);
            if (SelectedGodown?.Id != godownId)
                return;

            // Cleared again inside the gate: another load for the same godown may have filled the
            // list while this one waited, and two fills would list each rack twice.
            Racks.Clear();
            foreach (var rack in racks)
                Racks.Add(rack);

            SelectedRack = Racks.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Errors are reported through ErrorMessage because the godown-change caller does not
            // await this method.
            ErrorMessage = ex.Message;
        }
        finally
        {
            _rackLoadGate.Release();
        }
    }

    /// <summary>
    /// Returns the first failing rule as a message, or null when the entry can be saved. The checks
    /// run in a fixed order, so product, quantity and cost errors show before location and tracking
    /// errors.
    /// </summary>
    private string? Validate()
    {
        if (SelectedProduct is null)
            return "Select a product.";

        var quantity = _languageService.ParseDecimal(QuantityText);
        // Both unparseable text and 0 are rejected here.
        if (quantity is null or 0)
            return "Quantity must be a non-zero number.";
        // With fractions off, 2.5 fails because its truncation is 2, while 3.0 passes.
        if (!IsFractionalQuantitiesEnabled && quantity.Value != decimal.Truncate(quantity.Value))
            return "Fractional quantities are disabled. Enter a whole number quantity.";

        var unitCost = _languageService.ParseDecimal(UnitCostText);
        if (unitCost is null or < 0)
            return "Unit cost must be zero or greater.";

        if (IsMultipleGodownsEnabled && SelectedGodown?.Id is null)
            return "Select a godown.";
        if (IsMultipleGodownsEnabled && SelectedRack is null)
            return "Select a rack location.";

        // Batch and expiry are required only when the feature is on and the product's attributes
        // hold a JSON true for this key.
        if (IsExpiryDateTrackingEnabled && ProductRequiresBool("requiresExpiryDate"))
        {
            if (string.IsNullOrWhiteSpace(BatchNo))
                return "Batch number is required for this product.";
            if (ExpiryDate is null)
                return "Expiry date is required for this product.";
        }

        if (IsSerialWarrantyTrackingEnabled && ProductRequiresBool("requiresSerialNumber"))
        {
            if (string.IsNullOrWhiteSpace(SerialNumber))
                return "Serial number is required for this product.";
            // A serialized product must have a quantity of exactly 1 per entry, because each entry
            // carries one serial.
            if (quantity.Value != decimal.One)
                return "Serialized stock entries must be entered one item at a time.";
        }

        return null;
    }

    private async Task<string?> ValidateAvailableStockForNegativeAdjustmentAsync()
    {
        // Only Negative Adjustment is checked. Every other movement type adds stock and passes.
        if (SelectedProduct is null || SelectedMovementType != "Negative Adjustment")
            return null;

        var quantity = _languageService.ParseDecimal(QuantityText);
        if (quantity is null)
            return null;

        var query = _db.StockLedgerEntries.AsNoTracking()
            .Where(x => x.ProductId == SelectedProduct.Id);

        // With multiple godowns the balance is taken for the selected godown and rack only.
        // Otherwise it is the product's total across all locations.
        if (IsMultipleGodownsEnabled)
        {
            var godownId = SelectedGodown!.Id!.Value;
            var rackId = SelectedRack!.Id;
            query = query.Where(x => x.GodownId == godownId && x.RackLocationId == rackId);
        }

        // The sum is null when the product has no ledger rows; that counts as 0 available.
        var available = await query.SumAsync(x => (long?)x.QuantityMicroUnits) ?? 0;
        var requested = ToMicroUnits(Math.Abs(quantity.Value));
        // Example: 2,500,000 available and a request of 3 gives 3,000,000, which is more than
        // available, so the message shows "Available: 2.500".
        if (requested <= available)
            return null;

        var availableQuantity = (decimal)available / MicroUnit;
        return string.Format(_languageService.Translate("Cannot reduce stock below zero. Available: {0:N3}."), availableQuantity);
    }

    /// <summary>
    /// Finds the fallback godown and rack by name and code, creating and saving each one if
    /// missing. It is called inside SaveAsync's transaction.
    /// </summary>
    private async Task<(Guid GodownId, Guid RackId)> EnsureDefaultLocationAsync()
    {
        var godown = await _db.Godowns.FirstOrDefaultAsync(x => x.Name == DefaultGodownName);
        if (godown is null)
        {
            godown = new Godown { Name = DefaultGodownName, IsActive = true };
            _db.Godowns.Add(godown);
            await _db.SaveChangesAsync();
        }

        var rack = await _db.RackLocations.FirstOrDefaultAsync(x => x.GodownId == godown.Id && x.Code == DefaultRackCode);
        if (rack is null)
        {
            rack = new RackLocation { GodownId = godown.Id, Code = DefaultRackCode };
            _db.RackLocations.Add(rack);
            await _db.SaveChangesAsync();
        }

        return (godown.Id, rack.Id);
    }

    private async Task<ProductBatch?> GetOrCreateBatchAsync(Guid productId)
    {
        var normalizedBatchNo = BatchNo.Trim();
        // Batches are matched by product and trimmed batch number. An existing batch keeps its
        // stored expiry, and the date entered now is used only for a new batch.
        var batch = await _db.ProductBatches.FirstOrDefaultAsync(x => x.ProductId == productId && x.BatchNo == normalizedBatchNo);
        if (batch is not null) return batch;

        batch = new ProductBatch
        {
            ProductId = productId,
            BatchNo = normalizedBatchNo,
            ExpiryDate = ExpiryDate is null ? null : DateOnly.FromDateTime(ExpiryDate.Value),
            BatchAttributesJson = JsonSerializer.Serialize(new { source = "stock-entry", referenceNo = ReferenceNo })
        };
        _db.ProductBatches.Add(batch);
        await _db.SaveChangesAsync();
        return batch;
    }

    /// <summary>
    /// Used for every movement type except Negative Adjustment, which books against an existing
    /// serial instead.
    /// </summary>
    private async Task<ProductSerial?> CreateSerialAsync(Guid productId, Guid? batchId)
    {
        var normalizedSerial = SerialNumber.Trim();
        // The serial must be unique across all products, not only within the selected one.
        var exists = await _db.ProductSerials.AnyAsync(x => x.SerialNumber == normalizedSerial);
        if (exists)
            throw new InvalidOperationException("This serial number already exists.");

        var serial = new ProductSerial
        {
            ProductId = productId,
            ProductBatchId = batchId,
            SerialNumber = normalizedSerial,
            WarrantyStartDate = WarrantyStartDate is null ? null : DateOnly.FromDateTime(WarrantyStartDate.Value),
            WarrantyEndDate = WarrantyEndDate is null ? null : DateOnly.FromDateTime(WarrantyEndDate.Value),
            WarrantyJson = JsonSerializer.Serialize(new { type = ReadProductString("warrantyType"), months = ReadProductDecimal("warrantyMonths") })
        };
        _db.ProductSerials.Add(serial);
        await _db.SaveChangesAsync();
        return serial;
    }

    /// <summary>
    /// Only a JSON true counts. "true" as a string, 1, a missing key, a non-object root or
    /// unparseable JSON all give false.
    /// </summary>
    private bool ProductRequiresBool(string propertyName)
    {
        if (SelectedProduct is null) return false;
        try
        {
            using var doc = JsonDocument.Parse(SelectedProduct.DynamicAttributesJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(propertyName, out var value)
                && value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the attribute only when it is a JSON string; numbers and other kinds give null.
    /// </summary>
    private string? ReadProductString(string propertyName)
    {
        if (SelectedProduct is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(SelectedProduct.DynamicAttributesJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(propertyName, out var value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private decimal? ReadProductDecimal(string propertyName)
    {
        if (SelectedProduct is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(SelectedProduct.DynamicAttributesJson);
            // TryGetProperty throws on a root that is not an object, such as an array.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty(propertyName, out var value))
                return null;

            // Accepts either 12 or "12". String values are parsed with the current culture's
            // number format.
            return value.ValueKind switch
            {
                JsonValueKind.String when decimal.TryParse(value.GetString(), out var parsed) => parsed,
                JsonValueKind.Number when value.TryGetDecimal(out var parsed) => parsed,
                _ => null
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fills the warranty end from the product's warrantyMonths and the current start date. The
    /// months are cast to int, so 12.9 adds 12 months. Nothing changes when either value is missing
    /// or serial tracking is off.
    /// </summary>
    private void ApplyProductTrackingDefaults(ProductLookupItemViewModel? product)
    {
        if (product is null || !IsSerialWarrantyTrackingEnabled)
            return;

        var months = ReadProductDecimal("warrantyMonths");
        if (months is not null && WarrantyStartDate is not null)
            WarrantyEndDate = WarrantyStartDate.Value.AddMonths((int)months.Value);
    }

    /// <summary>
    /// Clears only the per-entry fields; product, movement type, godown and rack stay selected.
    /// </summary>
    private void ResetEntryFields()
    {
        QuantityText = "1";
        UnitCostText = "0";
        ReferenceNo = "";
        BatchNo = "";
        ExpiryDate = null;
        SerialNumber = "";
        WarrantyStartDate = DateTime.Today;
        WarrantyEndDate = null;
    }

    /// <summary>
    /// Rounds half away from zero: 0.0000025 becomes 3 and -0.0000025 becomes -3. A value beyond
    /// the long range throws OverflowException, which the callers report as an error.
    /// </summary>
    private static long ToMicroUnits(decimal quantity) =>
        decimal.ToInt64(decimal.Round(quantity * MicroUnit, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Converts an amount to whole paisa, rounding half away from zero: 12.345 becomes 1234.5,
    /// which is stored as 1235.
    /// </summary>
    private static long ToPaisa(decimal amount) =>
        decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));
}
