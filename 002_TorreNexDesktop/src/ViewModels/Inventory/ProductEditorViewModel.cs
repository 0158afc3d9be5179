/*
 * Runs a product create/edit form. InitializeAsync checks the inventory.edit permission, then
 * loads feature flags, category and unit lists and, when given a product id, that product and its
 * tier prices. The flags decide which attribute fields BuildDynamicProperties adds. SaveAsync
 * validates the form, writes the product with its attributes serialised to JSON, and upserts tier
 * price rows from the three price fields. _editingProductId and DynamicProperties carry the form
 * state between loading, validating, serialising and pricing, and _editingProductId alone decides
 * whether a save inserts or updates.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Sync;
using TorreNex.Desktop.Localization;
using TorreNex.Desktop.Services;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed partial class ProductEditorViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// Every lookup and load goes through AsNoTracking, so the only tracked entities are the
    /// product and price rows that SaveAsync adds or fetches.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly IWorkspaceNavigationService _navigationService;
    private readonly IProductCatalogService _productCatalog;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Null while a new product is being entered. It is set only by LoadProductAsync and cleared by
    /// ResetForm. SaveAsync uses it to choose insert or update, and ValidateAsync uses it to leave
    /// the product itself out of the duplicate checks.
    /// </summary>
    private Guid? _editingProductId;

    // Price tier name and the attribute key the editor keeps the same price under.
    private static readonly (string Tier, string Key)[] TierPriceKeys =
        [("Retail", "retailPrice"), ("Wholesale", "wholesalePrice"), ("Distributor", "distributorPrice")];

    /// <summary>
    /// After LoadLookupsAsync the first entry is always the null-id "Uncategorized" item, followed
    /// by categories in name order.
    /// </summary>
    public ObservableCollection<LookupItemViewModel> Categories { get; } = [];
    public ObservableCollection<LookupItemViewModel> Units { get; } = [];
    /// <summary>
    /// Rebuilt from scratch by BuildDynamicProperties. The order of its AddProperty calls is the
    /// display order.
    /// </summary>
    public ObservableCollection<DynamicPropertyViewModel> DynamicProperties { get; } = [];

    [ObservableProperty] private string sku = "";
    [ObservableProperty] private string barcode = "";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private LookupItemViewModel? selectedCategory;
    [ObservableProperty] private LookupItemViewModel? selectedBaseUnit;
    [ObservableProperty] private bool isActive = true;

    [ObservableProperty] private bool isEditMode;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private string errorMessage = "";

    /// <summary>
    /// These three flags are read once per InitializeAsync. No change handler rebuilds the fields,
    /// so toggling a flag takes effect at the next BuildDynamicProperties call.
    /// </summary>
    [ObservableProperty] private bool isExpiryDateTrackingEnabled;
    [ObservableProperty] private bool isSerialWarrantyTrackingEnabled;
    [ObservableProperty] private bool isFractionalQuantitiesEnabled;

    public ProductEditorViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        IWorkspaceNavigationService navigationService,
        IProductCatalogService productCatalog,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _featureGate = featureGate;
        _navigationService = navigationService;
        _productCatalog = productCatalog;
        _currentUserService = currentUserService;
    }

    public string Title => IsEditMode ? Tr.Get("Edit Product") : Tr.Get("New Product");
    public string Subtitle => Tr.Get("Standard product data plus feature-driven dynamic attributes");
    public string InventoryLabel => Tr.Get("Inventory");
    public string NewLabel => Tr.Get("New");
    public string SaveProductLabel => Tr.Get("Save Product");
    public string StandardFieldsLabel => Tr.Get("Standard Fields");
    public string SkuLabel => Tr.Get("SKU");
    public string BarcodeLabel => Tr.Get("Barcode");
    public string ProductNameLabel => Tr.Get("Product name");
    public string BaseUnitLabel => Tr.Get("Base unit");
    public string CategoryLabel => Tr.Get("Category");
    public string ActiveProductLabel => Tr.Get("Active product");
    public string DynamicAttributesLabel => Tr.Get("Dynamic Attributes");
    public string DynamicAttributesDescription => Tr.Get("These fields are generated from the enabled modules and stored as JSON on the product.");
    public string ExpiryTrackingActiveLabel => Tr.Get("Expiry tracking is active");
    public string SerialWarrantyActiveLabel => Tr.Get("Serial and warranty fields are active");
    public string FractionalActiveLabel => Tr.Get("Fractional quantities are active");
    /// <summary>
    /// HasError and HasStatus are computed, so the partial change handlers below raise their
    /// notifications.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);
    /// <summary>
    /// Checked in InitializeAsync, SaveAsync and NewProduct alike, so a command invoked without the
    /// permission only sets the error message.
    /// </summary>
    private bool CanEditInventory => _currentUserService.HasPermission("inventory.edit");

    /// <summary>
    /// Title is computed and has no generated notification, so this forwards the IsEditMode change
    /// to the view.
    /// </summary>
    partial void OnIsEditModeChanged(bool value) => OnPropertyChanged(nameof(Title));

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Only a Guid parameter loads a product. Null or any other value opens a blank form. Without
    /// permission nothing is reset or loaded.
    /// </summary>
    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!CanEditInventory)
        {
            ErrorMessage = Tr.Get("You do not have permission to edit inventory items.");
            return;
        }

        // Clearing _editingProductId first keeps a previous edit from turning the next save into
        // an update.
        ResetForm();
        // Must run before BuildDynamicProperties, which reads the flags to decide the optional
        // fields.
        await LoadFeatureStateAsync(cancellationToken);
        // Must run before LoadProductAsync, which matches the product's category and unit against
        // these lists.
        await LoadLookupsAsync(cancellationToken);

        if (parameter is Guid productId)
        {
            await LoadProductAsync(productId, cancellationToken);
        }
        else
        {
            // An empty object gives every field blank, with the boolean fields at their default of
            // true.
            BuildDynamicProperties("{}");
        }
    }

    [RelayCommand] private async Task SaveAsync()
    {
        if (!CanEditInventory)
        {
            ErrorMessage = Tr.Get("You do not have permission to edit inventory items.");
            return;
        }

        ErrorMessage = "";
        StatusMessage = "";

        // Validation can query the database for duplicates. The first failing rule is shown and
        // nothing is written.
        var validation = await ValidateAsync();
        if (validation is not null)
        {
            ErrorMessage = validation;
            return;
        }

        var normalizedSku = Sku.Trim();
        // A blank barcode is stored as null, and ValidateAsync skips the barcode check for blanks,
        // so many products can lack a barcode.
        var normalizedBarcode = string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim();
        var attributesJson = BuildDynamicAttributesJson();

        // The id is fixed before the insert so the price rows below can reference it within the
        // same save.
        var productId = _editingProductId ?? Guid.NewGuid();
        if (_editingProductId is null)
        {
            var product = new Product
            {
                Id = productId,
                CategoryId = SelectedCategory?.Id,
                BaseUnitId = SelectedBaseUnit!.Id!.Value,
                Sku = normalizedSku,
                PrimaryBarcode = normalizedBarcode,
                Name = Name.Trim(),
                IsActive = IsActive,
                DynamicAttributesJson = attributesJson,
                TaxPolicyJson = "{}",
                UpdatedUtc = DateTime.UtcNow,
                IsDirty = true
            };

            _db.Products.Add(product);
        }
        else
        {
            // FirstAsync throws if the product no longer exists, and the exception leaves this
            // method.
            var product = await _db.Products.FirstAsync(x => x.Id == _editingProductId.Value);
            product.CategoryId = SelectedCategory?.Id;
            product.BaseUnitId = SelectedBaseUnit!.Id!.Value;
            product.Sku = normalizedSku;
            product.PrimaryBarcode = normalizedBarcode;
            product.Name = Name.Trim();
            product.IsActive = IsActive;
            product.DynamicAttributesJson = attributesJson;
            product.UpdatedUtc = DateTime.UtcNow;
            product.IsDirty = true;
        }

        // The catalogue, CSV export and barcode sticker read a tier row before the attribute, so
        // each priced tier that exists gets its row written too, as the CSV product import does.
        var tierIds = await _db.PriceTiers.AsNoTracking().ToDictionaryAsync(x => x.Name, x => x.Id);
        // Example: retailPrice "12.50" with a tier named "Retail" becomes 1250 paisa. A blank or
        // unparseable price, or a tier name absent from PriceTiers, skips that tier.
        // ToDictionaryAsync throws if two tiers share a name.
        foreach (var (tier, key) in TierPriceKeys)
        {
            if (TryParseNumber(DynamicProperties.FirstOrDefault(x => x.Key == key)?.Value) is not { } price || !tierIds.TryGetValue(tier, out var tierId))
                continue;
            // Only the product-level row, with no variant, is matched. A new product has no saved
            // rows yet, so a row is always added for it.
            var productPrice = await _db.ProductPrices.FirstOrDefaultAsync(x => x.ProductId == productId && x.PriceTierId == tierId && x.ProductVariantId == null);
            if (productPrice is null)
                _db.ProductPrices.Add(productPrice = new ProductPrice { ProductId = productId, PriceTierId = tierId });
            // Rounding is half away from zero: 12.345 gives 1234.5 and then 1235 paisa.
            // decimal.ToInt64 throws OverflowException when the result exceeds the range of long.
            productPrice.PricePaisa = decimal.ToInt64(decimal.Round(price * 100m, 0, MidpointRounding.AwayFromZero));
        }

        try
        {
            // Product and price rows are written in one SaveChangesAsync call.
            await _db.SaveChangesAsync();
        }
        catch
        {
            // This page keeps its context, so rows a failed save left tracked would be sent again
            // by the next save.
            _db.ChangeTracker.Clear();
            throw;
        }
        // The cache is invalidated only after the save succeeds. If SaveChangesAsync throws, the
        // cache is left untouched.
        _productCatalog.Invalidate();

        // After a create, the form is cleared for the next entry and shows the confirmation. After
        // an edit, the form stays on the same product.
        var created = _editingProductId is null;
        // created is captured before NewProduct runs. The status is set afterwards because
        // ResetForm, called through NewProduct, clears StatusMessage.
        if (created)
            NewProduct();

        StatusMessage = created
            ? Tr.Get("Product saved. Feature-enabled attributes were kept separate from the standard product columns.")
            : Tr.Get("Product updated.");
    }

    /// <summary>
    /// Rebuilds the attribute fields with the current feature flags. The category and unit lists
    /// are kept, and selection falls back to their first entries.
    /// </summary>
    [RelayCommand]
    private void NewProduct()
    {
        if (!CanEditInventory)
        {
            ErrorMessage = Tr.Get("You do not have permission to edit inventory items.");
            return;
        }

        ResetForm();
        BuildDynamicProperties("{}");
    }

    /// <summary>
    /// Navigates without a parameter.
    /// </summary>
    [RelayCommand]
    private void BackToInventory() => _navigationService.NavigateTo("inventory", null);

    private async Task LoadFeatureStateAsync(CancellationToken cancellationToken)
    {
        var snapshot = await _featureGate.GetSnapshotAsync(cancellationToken);
        // A feature missing from the snapshot counts as disabled.
        IsExpiryDateTrackingEnabled = snapshot.TryGetValue(FeatureKey.ExpiryDateTracking, out var expiry) && expiry;
        IsSerialWarrantyTrackingEnabled = snapshot.TryGetValue(FeatureKey.SerialWarrantyTracking, out var serial) && serial;
        IsFractionalQuantitiesEnabled = snapshot.TryGetValue(FeatureKey.FractionalQuantities, out var fractional) && fractional;
    }

    private async Task LoadLookupsAsync(CancellationToken cancellationToken)
    {
        Categories.Clear();
        // The null id lets a product have no category, since SaveAsync stores
        // SelectedCategory?.Id.
        Categories.Add(new LookupItemViewModel(null, "Uncategorized"));
        var categories = await _db.Categories.AsNoTracking().OrderBy(x => x.Name).Select(x => new LookupItemViewModel(x.Id, x.Name)).ToListAsync(cancellationToken);
        foreach (var item in categories)
            Categories.Add(item);

        Units.Clear();
        // Units are shown as "Name (Symbol)".
        var units = await _db.Units.AsNoTracking().OrderBy(x => x.Name).Select(x => new LookupItemViewModel(x.Id, $"{x.Name} ({x.Symbol})")).ToListAsync(cancellationToken);
        foreach (var item in units)
            Units.Add(item);

        // ??= keeps an existing selection. With no units, SelectedBaseUnit stays null and
        // ValidateAsync blocks saving.
        SelectedCategory ??= Categories.FirstOrDefault();
        SelectedBaseUnit ??= Units.FirstOrDefault();
    }

    private async Task LoadProductAsync(Guid productId, CancellationToken cancellationToken)
    {
        // If the product is missing, _editingProductId stays null, so a later save creates a new
        // product.
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == productId, cancellationToken);
        if (product is null)
        {
            ErrorMessage = Tr.Get("Product was not found.");
            return;
        }

        _editingProductId = product.Id;
        IsEditMode = true;
        Sku = product.Sku;
        Barcode = product.PrimaryBarcode ?? "";
        Name = product.Name;
        IsActive = product.IsActive;
        // A category or unit absent from the lists falls back to the first entry; for categories
        // that is "Uncategorized".
        SelectedCategory = Categories.FirstOrDefault(x => x.Id == product.CategoryId) ?? Categories.FirstOrDefault();
        SelectedBaseUnit = Units.FirstOrDefault(x => x.Id == product.BaseUnitId) ?? Units.FirstOrDefault();
        // Built before the tier prices so the three price fields exist for the overrides below.
        BuildDynamicProperties(product.DynamicAttributesJson);

        // Where a tier row exists the form shows its price, the one the catalogue sells at.
        var tierPrices = await _db.ProductPrices.AsNoTracking()
            .Where(x => x.ProductId == product.Id && x.ProductVariantId == null)
            .Join(_db.PriceTiers, x => x.PriceTierId, x => x.Id, (price, tier) => new { tier.Name, price.PricePaisa })
            .ToListAsync(cancellationToken);
        foreach (var (tier, key) in TierPriceKeys)
        {
            if (tierPrices.FirstOrDefault(x => x.Name == tier) is { } tierPrice)
                DynamicProperties.First(x => x.Key == key).Value = (tierPrice.PricePaisa / 100m).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Stored values are mapped onto the fields by key. Any JSON key without a field, including
    /// those of disabled features, is left out of the next save because BuildDynamicAttributesJson
    /// writes only the fields.
    /// </summary>
    private void BuildDynamicProperties(string attributesJson)
    {
        DynamicProperties.Clear();
        var attributes = ParseAttributes(attributesJson);

        AddProperty("brandName", "Brand", DynamicPropertyType.Text, attributes);
        AddProperty("modelName", "Model / Grade", DynamicPropertyType.Text, attributes);
        AddProperty("reorderLevel", "Low stock alert level", DynamicPropertyType.Number, attributes);
        AddProperty("reorderQuantity", "Preferred reorder quantity", DynamicPropertyType.Number, attributes);
        AddProperty("leadTimeDays", "Supplier lead time days", DynamicPropertyType.Number, attributes);
        AddProperty("preferredSupplier", "Preferred supplier", DynamicPropertyType.Text, attributes);
        AddProperty("retailPrice", "Retail price", DynamicPropertyType.Number, attributes);
        AddProperty("wholesalePrice", "Wholesale price", DynamicPropertyType.Number, attributes);
        AddProperty("distributorPrice", "Distributor price", DynamicPropertyType.Number, attributes);

        if (IsFractionalQuantitiesEnabled)
            AddProperty("measurementNote", "Measurement note", DynamicPropertyType.Text, attributes);

        if (IsExpiryDateTrackingEnabled)
        {
            // The default of true applies when the key is absent or its value cannot be read as a
            // boolean.
            AddProperty("requiresExpiryDate", "Require expiry date on stock entry", DynamicPropertyType.Boolean, attributes, defaultBool: true);
            AddProperty("shelfLifeDays", "Shelf life days", DynamicPropertyType.Number, attributes);
        }

        if (IsSerialWarrantyTrackingEnabled)
        {
            AddProperty("requiresSerialNumber", "Require serial number on stock entry", DynamicPropertyType.Boolean, attributes, defaultBool: true);
            AddProperty("warrantyMonths", "Warranty months", DynamicPropertyType.Number, attributes);
            AddProperty("warrantyType", "Warranty type", DynamicPropertyType.Text, attributes);
        }
    }

    /// <summary>
    /// Converts one stored JSON value into the field's text or boolean. A missing key leaves the
    /// value empty and the boolean at defaultBool.
    /// </summary>
    private void AddProperty(
        string key,
        string label,
        DynamicPropertyType propertyType,
        IReadOnlyDictionary<string, JsonElement> existing,
        bool defaultBool = false)
    {
        var value = "";
        var boolValue = defaultBool;

        if (existing.TryGetValue(key, out var element))
        {
            if (propertyType == DynamicPropertyType.Boolean)
            {
                // bool.TryParse ignores case, so "True" or "false" strings are accepted. A number
                // such as 1 falls back to defaultBool.
                boolValue = element.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String when bool.TryParse(element.GetString(), out var parsed) => parsed,
                    _ => defaultBool
                };
            }
            else
            {
                // Numbers keep their raw JSON text, so a stored 12.50 shows as "12.50" and not
                // "12.5".
                value = element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString() ?? "",
                    JsonValueKind.Number => element.ToString(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => ""
                };
            }
        }

        DynamicProperties.Add(new DynamicPropertyViewModel(
            key,
            label,
            propertyType,
            false,
            value,
            boolValue));
    }

    /// <summary>
    /// Numbers become decimal or null, booleans stay bool, and text is trimmed or null. Example:
    /// retailPrice "12.50" is written as 12.50 and a blank brand as null. The two metadata keys are
    /// added last, after the fields.
    /// </summary>
    private string BuildDynamicAttributesJson()
    {
        var dict = new Dictionary<string, object?>();

        foreach (var property in DynamicProperties)
        {
            dict[property.Key] = property.PropertyType switch
            {
                DynamicPropertyType.Number => TryParseNumber(property.Value),
                DynamicPropertyType.Boolean => property.BoolValue,
                _ => string.IsNullOrWhiteSpace(property.Value) ? null : property.Value.Trim()
            };
        }

        dict["schemaVersion"] = 1;
        // System.Text.Json writes the DateTime as an ISO 8601 string.
        dict["lastEditedUtc"] = DateTime.UtcNow;

        return JsonSerializer.Serialize(dict);
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when the form can be saved. The checks run
    /// in order: required fields, then SKU, then barcode, then numeric fields.
    /// </summary>
    private async Task<string?> ValidateAsync()
    {
        if (string.IsNullOrWhiteSpace(Sku))
            return "SKU is required.";

        if (string.IsNullOrWhiteSpace(Name))
            return "Product name is required.";

        if (SelectedBaseUnit?.Id is null)
            return "Base unit is required.";

        var normalizedSku = Sku.Trim();
        // Query filters are bypassed but deleted rows are excluded explicitly. For a new product
        // _editingProductId is null, so every non-deleted product counts.
        var skuExists = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .AnyAsync(x => !x.IsDeleted && x.Sku == normalizedSku && x.Id != _editingProductId);
        if (skuExists)
            return "Another product already uses this SKU.";

        if (!string.IsNullOrWhiteSpace(Barcode))
        {
            var normalizedBarcode = Barcode.Trim();
            var barcodeExists = await _db.Products.IgnoreQueryFilters().AsNoTracking()
                .AnyAsync(x => !x.IsDeleted && x.PrimaryBarcode == normalizedBarcode && x.Id != _editingProductId);
            if (barcodeExists)
                return "Another product already uses this barcode.";
        }

        // Blank numeric fields pass and are saved as null. Only non-blank text that TryParseNumber
        // rejects fails.
        foreach (var numberProperty in DynamicProperties.Where(x => x.PropertyType == DynamicPropertyType.Number))
        {
            if (!string.IsNullOrWhiteSpace(numberProperty.Value) && TryParseNumber(numberProperty.Value) is null)
                return numberProperty.Label + " must be a valid number.";
        }

        return null;
    }

    /// <summary>
    /// Does not touch DynamicProperties or the feature flags. Each caller rebuilds the fields
    /// afterwards.
    /// </summary>
    private void ResetForm()
    {
        _editingProductId = null;
        IsEditMode = false;
        Sku = "";
        Barcode = "";
        Name = "";
        IsActive = true;
        ErrorMessage = "";
        StatusMessage = "";
        SelectedCategory = Categories.FirstOrDefault();
        SelectedBaseUnit = Units.FirstOrDefault();
    }

    /// <summary>
    /// Returns an empty dictionary for invalid JSON. If a property name repeats, the later value
    /// wins through the indexer.
    /// </summary>
    private static Dictionary<string, JsonElement> ParseAttributes(string? json)
    {
        var dict = new Dictionary<string, JsonElement>();

        try
        {
            // JsonDocument owns pooled buffers that are released when it is disposed, so each
            // value is cloned to stay usable after this method returns. A blank or null input is
            // parsed as an empty object; EnumerateObject throws on any root that is not an object.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            // The kind check makes an array or number root yield an empty dictionary. Without it,
            // EnumerateObject would throw InvalidOperationException, which the JsonException catch
            // does not handle.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var property in document.RootElement.EnumerateObject())
                    dict[property.Name] = property.Value.Clone();
        }
        catch (JsonException)
        {
            // Invalid old data should not block editing. The editor will start with known fields as blank.
        }

        return dict;
    }

    private static decimal? TryParseNumber(string? value)
    {
        // Callers treat null as "no value": it is skipped as a price and written to JSON as null.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Stored values are shown in invariant form, so invariant culture without group separators
        // is tried first and "12.50" reads as 12.5 in every culture. The current culture is the
        // fallback, so "1,5" in a comma-decimal culture reads as 1.5. Because NumberStyles.Number
        // allows group separators there, "1,5" under a period-decimal culture reads as 15.
        if (decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var invariant))
            return invariant;

        // Anything unparseable in both cultures returns null, which ValidateAsync reports for a
        // non-blank field.
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var current)
            ? current
            : null;
    }
}
