/*
 * Drives a wholesale invoice screen, from loading the data it needs through to posting the
 * finished invoice. InitializeAsync checks the create-invoice permission and feature flags, then
 * loads the business profile, customers, price tiers and products. Lines are priced from the
 * selected tier, and RecalculateTotals runs whenever lines, their edits, the invoice discount text
 * or the VAT rate change. Saving validates credit and stock, then writes the invoice, its lines
 * and negative stock ledger entries in one transaction. After the commit it posts accounting,
 * customer credit and loyalty, optionally builds an A4 preview, and resets the form. Money is held
 * as decimals on screen and stored as integer hundredths (paisa); quantities are stored as
 * micro-units.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Accounting;
using TorreNex.Application.Customers;
using TorreNex.Application.Localization;
using TorreNex.Application.Printing;
using TorreNex.Application.Sync;
using TorreNex.Desktop.Services;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class B2bInvoiceViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// Scale for stored quantities: 1.5 units is kept as 1,500,000, and ledger sums are divided by
    /// this to get units back.
    /// </summary>
    private const int MicroUnit = 1_000_000;

    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly IAccountingService _accountingService;
    private readonly IPrintPreviewService _printPreviewService;
    private readonly IWorkspaceNavigationService _navigationService;
    private readonly ICustomerAccountService _customerAccountService;
    private readonly IProductCatalogService _productCatalog;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// These three are set only by LoadBusinessProfileAsync when a profile row exists, and are read
    /// only by BuildInvoiceDocument.
    /// </summary>
    private string _businessAddress;
    private string _businessPhone;
    private string _vatRegistrationNo;

    /// <summary>
    /// Set from the feature snapshot in InitializeAsync. ValidateInvoiceAsync refuses to save while
    /// it is false.
    /// </summary>
    [ObservableProperty]
    private bool isB2BEnabled;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Checked in AddLine and again in ValidateInvoiceAsync, because a line's Quantity can still be
    /// edited after it is added.
    /// </summary>
    [ObservableProperty]
    private bool isFractionalQuantitiesEnabled;

    [ObservableProperty]
    private CustomerLookupViewModel? selectedCustomer;

    [ObservableProperty]
    private PriceTierLookupViewModel? selectedPriceTier;

    [ObservableProperty]
    private SalesProductViewModel? selectedProduct;

    /// <summary>
    /// Comes from the business profile options, or 0 without one. Changing it recalculates the
    /// totals through OnVatRatePercentChanged.
    /// </summary>
    [ObservableProperty]
    private decimal vatRatePercent;

    /// <summary>
    /// Subtotal, LineDiscountTotal, InvoiceDiscount, TaxAmount and TotalDue are all outputs of
    /// RecalculateTotals and are overwritten on every recalculation.
    /// </summary>
    [ObservableProperty]
    private decimal subtotal;

    [ObservableProperty]
    private decimal lineDiscountTotal;

    [ObservableProperty]
    private decimal invoiceDiscount;

    [ObservableProperty]
    private decimal taxAmount;

    [ObservableProperty]
    private decimal totalDue;

    /// <summary>
    /// Keyed by the English text, with the translated text as the value. UpdateLabels rebuilds it
    /// on every language change.
    /// </summary>
    public Dictionary<string, string> Labels { get; } = new();

    public string Title => _languageService.Translate("B2B Wholesale Invoice");
    public string Subtitle => _languageService.Translate("Wholesale invoices with customer lookup, price tiers, VAT and A4 output");
    public string SkuLabel => _languageService.Translate("SKU");
    public string ProductLabel => _languageService.Translate("Product");
    public string QtyLabel => _languageService.Translate("Qty");
    public string RateLabel => _languageService.Translate("Rate");
    public string DiscountLabel => _languageService.Translate("Discount");
    public string TotalLabel => _languageService.Translate("Line Total");

    /// <summary>
    /// Printed business name when no business profile row exists.
    /// </summary>
    private string _businessName = "TORRENEX";

    public B2bInvoiceViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        IAccountingService accountingService,
        IPrintPreviewService printPreviewService,
        IWorkspaceNavigationService navigationService,
        ICustomerAccountService customerAccountService,
        IProductCatalogService productCatalog,
        ILanguageService languageService,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _featureGate = featureGate;
        _accountingService = accountingService;
        _printPreviewService = printPreviewService;
        _navigationService = navigationService;
        _customerAccountService = customerAccountService;
        _productCatalog = productCatalog;
        _languageService = languageService;
        _currentUserService = currentUserService;
        // The dictionary raises no change events of its own, so an empty property name tells
        // bindings that every property changed. That refreshes Labels and all the translated
        // getters such as Title.
        _languageService.LanguageChanged += (_, _) =>
        {
            UpdateLabels();
            OnPropertyChanged(string.Empty);
        };
        UpdateLabels();
    }

    private void UpdateLabels()
    {
        Labels.Clear();
        Labels["B2B Wholesale Invoice"] = _languageService.Translate("B2B Wholesale Invoice");
        Labels["Back to POS"] = _languageService.Translate("Back to POS");
        Labels["Save Invoice"] = _languageService.Translate("Save Invoice");
        Labels["Save and Preview"] = _languageService.Translate("Save and Preview");
        Labels["Invoice Settings"] = _languageService.Translate("Invoice Settings");
        Labels["Selected Customer"] = _languageService.Translate("Selected Customer");
        Labels["Price Tier"] = _languageService.Translate("Price Tier");
        Labels["Invoice Discount"] = _languageService.Translate("Invoice Discount");
        Labels["Add New Customer"] = _languageService.Translate("Add New Customer");
        Labels["Name"] = _languageService.Translate("Name");
        Labels["Phone"] = _languageService.Translate("Phone");
        Labels["Address"] = _languageService.Translate("Address");
        Labels["Add Customer"] = _languageService.Translate("Add Customer");
        Labels["Add Item"] = _languageService.Translate("Add Item");
        Labels["Search Product"] = _languageService.Translate("Search Product");
        Labels["Qty"] = _languageService.Translate("Qty");
        Labels["Disc %"] = _languageService.Translate("Disc %");
        Labels["Add Line"] = _languageService.Translate("Add Line");
        Labels["Pricing"] = _languageService.Translate("Pricing");
        Labels["Refresh product list"] = _languageService.Translate("Refresh product list");
        Labels["ProductSearchHint"] = _languageService.Translate("Search SKU, name, or barcode");
        Labels["Quantity"] = _languageService.Translate("Quantity");
        Labels["Line discount"] = _languageService.Translate("Line discount");
        Labels["Items in Invoice"] = _languageService.Translate("Items in Invoice");
        Labels["Invoice Summary"] = _languageService.Translate("Invoice Summary");
        Labels["Stock is deducted only after the invoice is saved."] = _languageService.Translate("Stock is deducted only after the invoice is saved.");
        Labels["Subtotal"] = _languageService.Translate("Subtotal");
        Labels["Discount"] = _languageService.Translate("Discount");
        Labels["VAT"] = _languageService.Translate("VAT");
        Labels["Total"] = _languageService.Translate("Total");
        Labels["Notes"] = _languageService.Translate("Notes");
    }

    public string VatSummary => _languageService.Translate("Wholesale pricing applied. Inclusive of applicable VAT.");

    /// <summary>
    /// Order matters here. The profile loads first so VatRatePercent is set before totals run.
    /// Customers load before SelectCustomerAsync, which looks in that list first. Either early
    /// return leaves every list empty.
    /// </summary>
    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        if (!CanCreateSalesInvoice)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to create sales invoices.");
            return;
        }
        var snapshot = await _featureGate.GetSnapshotAsync(cancellationToken);
        // A flag missing from the snapshot counts as disabled.
        IsB2BEnabled = snapshot.TryGetValue(FeatureKey.B2BWholesaleBilling, out var enabled) && enabled;
        IsFractionalQuantitiesEnabled = snapshot.TryGetValue(FeatureKey.FractionalQuantities, out var fractional) && fractional;

        if (!IsB2BEnabled)
        {
            ErrorMessage = _languageService.Translate("B2B Wholesale Billing is disabled for this installation.");
            return;
        }

        await LoadBusinessProfileAsync(cancellationToken);
        await LoadCustomersAsync(cancellationToken);
        if (parameter is Guid customerId)
            await SelectCustomerAsync(customerId, cancellationToken);
        await LoadPriceTiersAsync(cancellationToken);
        await LoadProductsAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task SearchCustomersAsync() => await LoadCustomersAsync();

    [RelayCommand]
    private async Task SearchProductsAsync() => await LoadProductsAsync();

    [RelayCommand]
    private async Task AddCustomerAsync()
    {
        ErrorMessage = string.Empty;
        if (!CanCreateSalesInvoice)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to create sales invoices.");
            return;
        }
        if (string.IsNullOrWhiteSpace(NewCustomerName))
        {
            ErrorMessage = _languageService.Translate("Customer name is required.");
            return;
        }

        var customer = new Customer
        {
            Name = NewCustomerName.Trim(),
            Phone = string.IsNullOrWhiteSpace(NewCustomerPhone) ? null : NewCustomerPhone.Trim(),
            Address = string.IsNullOrWhiteSpace(NewCustomerAddress) ? null : NewCustomerAddress.Trim()
        };
        _db.Customers.Add(customer);
        // customer.Id is read only after this save, when SelectCustomerAsync selects the new
        // customer.
        await _db.SaveChangesAsync();

        NewCustomerName = string.Empty;
        NewCustomerPhone = string.Empty;
        NewCustomerAddress = string.Empty;
        await LoadCustomersAsync();
        // Customers is reloaded with the current search text and a limit of 50, so the new
        // customer may be missing from the list; SelectCustomerAsync inserts it then.
        await SelectCustomerAsync(customer.Id, default);
    }

    [RelayCommand]
    private void AddLine()
    {
        ErrorMessage = string.Empty;
        if (!CanCreateSalesInvoice)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to create sales invoices.");
            return;
        }
        if (SelectedProduct == null)
        {
            ErrorMessage = _languageService.Translate("Select a product.");
            return;
        }
        if (_languageService.ParseDecimal(QuantityText) is not { } quantity || quantity <= 0)
        {
            ErrorMessage = _languageService.Translate("Quantity must be greater than zero.");
            return;
        }
        if (!IsFractionalQuantitiesEnabled && quantity != Math.Truncate(quantity))
        {
            ErrorMessage = _languageService.Translate("Fractional quantities are disabled.");
            return;
        }

        // An unparsable or negative discount becomes 0. RecalculateTotals treats Discount as an
        // amount subtracted from Subtotal.
        var lineDiscount = Math.Max(0, _languageService.ParseDecimal(LineDiscountText) ?? 0);
        var unitPrice = GetSelectedTierPrice(SelectedProduct);
        // Adding the same product again merges into its line and reprices the whole line at the
        // current tier price. For example, qty 2 with discount 5, plus qty 3 with discount 1,
        // gives qty 5 and discount 6. This path leaves the quantity and discount inputs as typed.
        var existing = Lines.FirstOrDefault(x => x.ProductId == SelectedProduct.Id);
        if (existing != null)
        {
            existing.Quantity += quantity;
            existing.UnitPrice = unitPrice;
            existing.Discount += lineDiscount;
            RecalculateTotals();
            return;
        }

        var line = new B2bInvoiceLineViewModel(
            SelectedProduct.Id,
            SelectedProduct.Sku,
            SelectedProduct.Name,
            SelectedProduct.UnitSymbol,
            quantity,
            unitPrice)
        {
            Discount = lineDiscount
        };
        // The subscription makes edits to the line's quantity, price or discount recompute the
        // totals. RemoveLine detaches it again.
        line.PropertyChanged += HandleLineChanged;
        Lines.Add(line);
        QuantityText = "1";
        LineDiscountText = "0";
        RecalculateTotals();
    }

    [RelayCommand]
    private void RemoveLine(B2bInvoiceLineViewModel? line)
    {
        if (line == null)
            return;
        line.PropertyChanged -= HandleLineChanged;
        Lines.Remove(line);
        RecalculateTotals();
    }

    [RelayCommand]
    private async Task SaveInvoiceAsync() => await SaveInvoiceCoreAsync(false);

    [RelayCommand]
    private async Task SaveAndPrintAsync() => await SaveInvoiceCoreAsync(true);

    [RelayCommand]
    private void BackToPos() => _navigationService.NavigateTo("pos", null);

    /// <summary>
    /// The shared body of both save commands. It checks permission, runs ValidateInvoiceAsync, and
    /// writes everything inside one transaction. It then calls the accounting and customer account
    /// services, and finally either previews or only reports, before resetting the form.
    /// </summary>
    private async Task SaveInvoiceCoreAsync(bool printAfterSave)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        if (!CanCreateSalesInvoice)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to create sales invoices.");
            return;
        }
        var validationError = await ValidateInvoiceAsync();
        if (validationError != null)
        {
            ErrorMessage = validationError;
            return;
        }

        IsBusy = true;
        try
        {
            // The transaction covers the invoice, its lines and the ledger entries. The accounting
            // and customer account calls below run after the commit.
            await using var transaction = await _db.Database.BeginTransactionAsync();
            // The number is built from local time down to the millisecond, with a fixed prefix.
            var invoiceNo = $"B2B-{DateTime.Now:yyyyMMddHHmmssfff}";
            // Header amounts are converted from the current totals. DiscountPaisa combines line
            // discounts and the invoice discount.
            var invoice = new SalesInvoice
            {
                InvoiceNo = invoiceNo,
                InvoiceType = "B2B",
                InvoiceDateUtc = DateTime.UtcNow,
                CustomerId = SelectedCustomer!.Id,
                PriceTierId = SelectedPriceTier?.Id,
                GrossAmountPaisa = ToPaisa(Subtotal),
                DiscountPaisa = ToPaisa(LineDiscountTotal + InvoiceDiscount),
                TaxPaisa = ToPaisa(TaxAmount),
                NetAmountPaisa = ToPaisa(TotalDue),
                Status = "Posted",
                MetadataJson = JsonSerializer.Serialize(new
                {
                    notes = Notes,
                    vatRatePercent = VatRatePercent,
                    priceTier = SelectedPriceTier?.Name
                })
            };
            _db.SalesInvoices.Add(invoice);

            // The cost of goods sold is summed across lines and passed to PostSalesInvoiceAsync
            // after the commit.
            long costOfGoodsSoldPaisa = 0;
            foreach (var line in Lines)
            {
                // The invoice discount is spread over lines by their share of gross. With Subtotal
                // 1000, line gross 400 and InvoiceDiscount 50, the share is 0.4 and the line takes
                // 20. With a LineTotal of 390 that leaves 370 taxable, which at 15% VAT is 55.50
                // line tax. Each line is rounded on its own, so stored line taxes can differ by a
                // few paisa in sum from the header TaxPaisa.
                var lineGrossShare = Subtotal <= 0 ? 0m : line.GrossTotal / Subtotal;
                var invoiceDiscountShare = Math.Round(InvoiceDiscount * lineGrossShare, 2, MidpointRounding.AwayFromZero);
                var taxableLine = Math.Max(0m, line.LineTotal - invoiceDiscountShare);
                var lineTax = Math.Round(taxableLine * VatRatePercent / 100m, 2, MidpointRounding.AwayFromZero);
                var quantityMicroUnits = ToMicroUnits(line.Quantity);
                // The average is read from saved ledger rows only, so the ledger entries added in
                // this loop do not affect it.
                var averageCostPaisa = await GetAverageCostPaisaAsync(line.ProductId);
                costOfGoodsSoldPaisa += CalculateMovementCostPaisa(quantityMicroUnits, averageCostPaisa);
                invoice.Lines.Add(new SalesInvoiceLine
                {
                    ProductId = line.ProductId,
                    ProductNameSnapshot = line.Name,
                    SkuSnapshot = line.Sku,
                    QuantityMicroUnits = quantityMicroUnits,
                    UnitPricePaisa = ToPaisa(line.UnitPrice),
                    DiscountPaisa = ToPaisa(line.Discount + invoiceDiscountShare),
                    TaxPaisa = ToPaisa(lineTax),
                    LineTotalPaisa = ToPaisa(taxableLine + lineTax)
                });
                // The negative quantity records stock leaving. It is valued at the same average
                // cost used for the cost of goods sold.
                _db.StockLedgerEntries.Add(new StockLedgerEntry
                {
                    OccurredAtUtc = DateTime.UtcNow,
                    ProductId = line.ProductId,
                    QuantityMicroUnits = -quantityMicroUnits,
                    UnitCostPaisa = averageCostPaisa,
                    MovementType = "WholesaleSale",
                    SourceDocumentType = nameof(SalesInvoice),
                    SourceDocumentId = invoice.Id
                });
            }

            // One SaveChangesAsync writes the invoice, its lines and the ledger rows together,
            // before the commit.
            await _db.SaveChangesAsync();
            await transaction.CommitAsync();
            // A failure from here on goes to the catch block, while the invoice rows stay
            // committed.
            await _accountingService.PostSalesInvoiceAsync(invoice.Id, costOfGoodsSoldPaisa);
            await _customerAccountService.RecordCreditSaleAsync(
                SelectedCustomer!.Id!.Value,
                invoice.Id,
                invoice.InvoiceNo,
                invoice.NetAmountPaisa);
            await _customerAccountService.AwardLoyaltyPointsAsync(
                SelectedCustomer.Id!.Value,
                invoice.NetAmountPaisa,
                invoice.Id,
                invoice.InvoiceNo);
            // Both paths invalidate the product catalog and reset the form, so a second save cannot
            // post the same lines again. The preview is built from the lines before the reset.
            _productCatalog.Invalidate();
            if (printAfterSave)
            {
                var result = await _printPreviewService.ShowA4InvoicePreviewAsync(BuildInvoiceDocument(invoice.InvoiceNo));
                StatusMessage = $"{_languageService.Translate("Invoice saved")}: {invoice.InvoiceNo}. {_languageService.Translate("Preview ready")}: {result.OutputPath}";
            }
            else
            {
                StatusMessage = _languageService.Translate("Invoice saved.");
            }
            // Reset also clears SelectedCustomer, so the next invoice needs a customer chosen
            // again.
            Reset();
        }
        catch (Exception ex)
        {
            // Rows a failed save left tracked would otherwise be posted again by the next save.
            _db.ChangeTracker.Clear();
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the busy state is always cleared.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses the profile with the latest CreatedAtUtc. Without a profile, VAT becomes 0 and the
    /// business fields keep their earlier values.
    /// </summary>
    private async Task LoadBusinessProfileAsync(CancellationToken cancellationToken)
    {
        var profile = await _db.BusinessProfiles
            .AsNoTracking()
            .OrderBy(x => x.CreatedAtUtc)
            .LastOrDefaultAsync(cancellationToken);
        if (profile == null)
        {
            VatRatePercent = 0;
            return;
        }

        _businessName = profile.BusinessName;
        _businessAddress = profile.Address;
        _businessPhone = profile.Phone;
        // The rate falls back to "vatPercent" when "vatRatePercent" is missing, invalid or not
        // positive. For example, options {"vatPercent":"15"} give 0 on the first read and 15 on
        // the second.
        VatRatePercent = TryReadDecimal(profile.OptionsJson, "vatRatePercent");
        if (VatRatePercent <= 0)
            VatRatePercent = TryReadDecimal(profile.OptionsJson, "vatPercent");
        _vatRegistrationNo = TryReadString(profile.OptionsJson, "vatRegistrationNo");
    }

    /// <summary>
    /// Matches the trimmed search text anywhere in the name or phone through SQL LIKE, orders by
    /// name and keeps at most 50. Balances and limits are converted from paisa to decimals. An
    /// existing selection is kept even when the new list no longer contains it.
    /// </summary>
    private async Task LoadCustomersAsync(CancellationToken cancellationToken = default)
    {
        Customers.Clear();
        var query = _db.Customers.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(CustomerSearchText))
        {
            var search = $"%{CustomerSearchText.Trim()}%";
            query = query.Where(x => EF.Functions.Like(x.Name, search) || (x.Phone != null && EF.Functions.Like(x.Phone, search)));
        }

        var customers = await query.OrderBy(x => x.Name).Take(50).Select(x => new CustomerLookupViewModel(
            x.Id,
            x.Name,
            x.Phone,
            x.Address,
            x.CreditLimitPaisa / 100m,
            x.CurrentBalancePaisa / 100m,
            x.LoyaltyPointsBalance)).ToListAsync(cancellationToken);
        foreach (var customer in customers)
            Customers.Add(customer);
        SelectedCustomer ??= Customers.FirstOrDefault();
    }

    /// <summary>
    /// Orders by SortOrder, then name. The tier named exactly "Wholesale" is selected by default,
    /// otherwise the first tier, or null when there are none.
    /// </summary>
    private async Task LoadPriceTiersAsync(CancellationToken cancellationToken)
    {
        PriceTiers.Clear();
        var tiers = await _db.PriceTiers.AsNoTracking()
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .Select(x => new PriceTierLookupViewModel(x.Id, x.Name))
            .ToListAsync(cancellationToken);
        foreach (var tier in tiers)
            PriceTiers.Add(tier);
        SelectedPriceTier = PriceTiers.FirstOrDefault(x => x.Name == "Wholesale") ?? PriceTiers.FirstOrDefault();
    }

    /// <summary>
    /// Uses the loaded entry when present. Otherwise it loads the customer and inserts it at the
    /// top of the list. An unknown id leaves the selection unchanged.
    /// </summary>
    private async Task SelectCustomerAsync(Guid customerId, CancellationToken cancellationToken)
    {
        var existing = Customers.FirstOrDefault(x => x.Id == customerId);
        if (existing != null)
        {
            SelectedCustomer = existing;
            return;
        }

        var loaded = await _db.Customers
            .AsNoTracking()
            .Where(x => x.Id == customerId)
            .Select(x => new CustomerLookupViewModel(
                x.Id,
                x.Name,
                x.Phone,
                x.Address,
                x.CreditLimitPaisa / 100m,
                x.CurrentBalancePaisa / 100m,
                x.LoyaltyPointsBalance))
            .FirstOrDefaultAsync(cancellationToken);
        if (loaded != null)
        {
            Customers.Insert(0, loaded);
            SelectedCustomer = loaded;
        }
    }

    /// <summary>
    /// Returns only active products matching SKU, name or barcode, ordered by name and capped at
    /// 80. ProductSearchText starts empty, and Reset sets it back to empty rather than null, so
    /// Trim is always safe to call.
    /// </summary>
    private async Task LoadProductsAsync(CancellationToken cancellationToken = default)
    {
        Products.Clear();
        var search = ProductSearchText.Trim();
        var query = _db.Products.AsNoTracking().Where(x => x.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var pattern = $"%{search}%";
            query = query.Where(x =>
                EF.Functions.Like(x.Sku, pattern) ||
                EF.Functions.Like(x.Name, pattern) ||
                (x.PrimaryBarcode != null && EF.Functions.Like(x.PrimaryBarcode, pattern)));
        }

        var limitedProducts = await query
            .OrderBy(x => x.Name)
            .Take(80)
            .Select(x => new ProductProjection(
                x.Id,
                x.Sku,
                x.PrimaryBarcode,
                x.Name,
                x.BaseUnitId,
                x.DynamicAttributesJson))
            .ToListAsync(cancellationToken);
        var products = await BuildSalesProductsAsync(limitedProducts, cancellationToken);
        foreach (var product in products)
            Products.Add(product);
        SelectedProduct ??= Products.FirstOrDefault();
    }

    /// <summary>
    /// Reads all units and all price tiers into dictionaries, plus prices and summed ledger stock
    /// for the given ids only. Tier names must be unique or ToDictionaryAsync throws. A ledger
    /// total of +5,000,000 and −1,500,000 micro-units gives 3.5 in stock; a product with no rows
    /// gets 0.
    /// </summary>
    private async Task<IReadOnlyList<SalesProductViewModel>> BuildSalesProductsAsync(
        IReadOnlyList<ProductProjection> products,
        CancellationToken cancellationToken)
    {
        var productIds = products.Select(x => x.Id).ToList();
        var unitSymbols = await _db.Units.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Symbol, cancellationToken);
        var tierIds = await _db.PriceTiers.AsNoTracking().ToDictionaryAsync(x => x.Name, x => x.Id, cancellationToken);
        var priceRows = await _db.ProductPrices.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .ToListAsync(cancellationToken);
        var stockByProduct = await _db.StockLedgerEntries.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                ProductId = group.Key,
                QuantityMicroUnits = group.Sum(x => x.QuantityMicroUnits)
            })
            .ToListAsync(cancellationToken);
        var stockByProductLookup = stockByProduct.ToDictionary(
            x => x.ProductId,
            x => x.QuantityMicroUnits / (decimal)MicroUnit);

        return products.Select(product =>
        {
            // A stored tier price wins. Otherwise the JSON attribute is used, which yields 0 when
            // missing, so all three prices are always numbers.
            var retail = GetTierPrice(priceRows, tierIds, product.Id, "Retail")
                         ?? TryReadDecimal(product.DynamicAttributesJson, "retailPrice");
            var wholesale = GetTierPrice(priceRows, tierIds, product.Id, "Wholesale")
                            ?? TryReadDecimal(product.DynamicAttributesJson, "wholesalePrice");
            var distributor = GetTierPrice(priceRows, tierIds, product.Id, "Distributor")
                             ?? TryReadDecimal(product.DynamicAttributesJson, "distributorPrice");
            return new SalesProductViewModel(
                product.Id,
                product.Sku,
                product.PrimaryBarcode,
                product.Name,
                unitSymbols.TryGetValue(product.BaseUnitId, out var symbol) ? symbol : "pcs",
                retail,
                wholesale,
                distributor,
                stockByProductLookup.TryGetValue(product.Id, out var stock) ? stock : 0m,
                false);
        }).ToList();
    }

    private void HandleLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(B2bInvoiceLineViewModel.Quantity) or nameof(B2bInvoiceLineViewModel.UnitPrice) or nameof(B2bInvoiceLineViewModel.Discount))
            RecalculateTotals();
    }

    /// <summary>
    /// Invoice discount text is re-clamped on every call, between 0 and Subtotal minus line
    /// discounts. With Subtotal 1000, line discounts 50, text "100" and 15% VAT: InvoiceDiscount is
    /// 100, the base is 850, tax is 127.50 and TotalDue is 977.50. Text of "2000" would be clamped
    /// to 950, giving a base of 0.
    /// </summary>
    private void RecalculateTotals()
    {
        Subtotal = Lines.Sum(x => x.GrossTotal);
        LineDiscountTotal = Lines.Sum(x => x.Discount);
        InvoiceDiscount = Math.Min(Math.Max(0, _languageService.ParseDecimal(InvoiceDiscountText) ?? 0), Math.Max(0, Subtotal - LineDiscountTotal));
        var taxableBase = Math.Max(0, Subtotal - LineDiscountTotal - InvoiceDiscount);
        TaxAmount = Math.Round(taxableBase * VatRatePercent / 100m, 2, MidpointRounding.AwayFromZero);
        TotalDue = taxableBase + TaxAmount;
    }

    /// <summary>
    /// Returns the first failing message, or null. The order is feature flag, customer, lines,
    /// credit limit on TotalDue in paisa, fractional quantities, then stock on hand.
    /// </summary>
    private async Task<string?> ValidateInvoiceAsync()
    {
        if (!IsB2BEnabled)
            return _languageService.Translate("B2B Wholesale Billing is disabled.");
        if (SelectedCustomer?.Id == null)
            return _languageService.Translate("Select or create a customer.");
        if (Lines.Count == 0)
            return _languageService.Translate("Add at least one invoice line.");
        var creditError = await _customerAccountService.ValidateCreditLimitAsync(
            SelectedCustomer.Id!.Value,
            ToPaisa(TotalDue));
        if (creditError != null)
            return creditError;
        if (!IsFractionalQuantitiesEnabled && Lines.Any(x => x.Quantity != Math.Truncate(x.Quantity)))
            return _languageService.Translate("Fractional quantities are disabled.");

        var productIds = Lines.Select(x => x.ProductId).ToList();
        var stockRows = await _db.StockLedgerEntries.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                ProductId = group.Key,
                QuantityMicroUnits = group.Sum(x => x.QuantityMicroUnits)
            })
            .ToListAsync();
        // Stock comes from saved ledger rows; a product with no rows counts as 0 available.
        var stock = stockRows.ToDictionary(x => x.ProductId, x => x.QuantityMicroUnits / (decimal)MicroUnit);
        foreach (var line in Lines)
        {
            // A ledger sum of 2,500,000 micro-units gives 2.5 available, so a line quantity of 3
            // fails.
            if ((stock.TryGetValue(line.ProductId, out var available) ? available : 0m) < line.Quantity)
                return string.Format(_languageService.Translate("{0} has insufficient stock."), line.Name);
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the printable document from the current view state. Line discounts are split as in
    /// the save. Each line's VAT here is its share of the header TaxAmount, not VAT applied per
    /// line: 127.50 × 340 / 850 gives 51.00.
    /// </summary>
    private A4InvoiceDocument BuildInvoiceDocument(string invoiceNo)
    {
        var taxableBase = Math.Max(0, Subtotal - LineDiscountTotal - InvoiceDiscount);
        return new A4InvoiceDocument(
            _businessName,
            _businessAddress,
            _businessPhone,
            _vatRegistrationNo,
            invoiceNo,
            DateTime.Now,
            SelectedCustomer?.Name ?? _languageService.Translate("Customer"),
            SelectedCustomer?.Phone,
            SelectedCustomer?.Address,
            SelectedPriceTier?.Name ?? _languageService.Translate("Wholesale"),
            Lines.Select(line =>
            {
                var lineGrossShare = Subtotal <= 0 ? 0m : line.GrossTotal / Subtotal;
                var invoiceDiscountShare = Math.Round(InvoiceDiscount * lineGrossShare, 2, MidpointRounding.AwayFromZero);
                var taxableLine = Math.Max(0m, line.LineTotal - invoiceDiscountShare);
                var lineTax = taxableBase <= 0 ? 0 : Math.Round(TaxAmount * taxableLine / taxableBase, 2, MidpointRounding.AwayFromZero);
                return new InvoiceLineDocument(line.Sku, line.Name, line.Quantity, line.UnitPrice, line.Discount + invoiceDiscountShare, lineTax, taxableLine + lineTax);
            }).ToList(),
            Subtotal,
            LineDiscountTotal + InvoiceDiscount,
            TaxAmount,
            TotalDue,
            Notes);
    }

    /// <summary>
    /// Uses the selected tier's price only when it is positive; any other case uses
    /// EffectiveRetailPrice. A "Distributor" tier with a distributor price of 0 therefore gets
    /// EffectiveRetailPrice, not the wholesale price.
    /// </summary>
    private decimal GetSelectedTierPrice(SalesProductViewModel product)
    {
        return SelectedPriceTier?.Name switch
        {
            "Distributor" when product.DistributorPrice > 0 => product.DistributorPrice,
            "Wholesale" when product.WholesalePrice > 0 => product.WholesalePrice,
            "Retail" when product.RetailPrice > 0 => product.RetailPrice,
            _ => product.EffectiveRetailPrice
        };
    }

    /// <summary>
    /// Weighted average over all ledger rows of the product, sales included; the micro-unit scale
    /// cancels out. For example, +10,000,000 at 50 and +10,000,000 at 70 give 1,200,000,000 /
    /// 20,000,000 = 60. Integer division truncates, and no rows or a net quantity of zero give 0.
    /// </summary>
    private async Task<long> GetAverageCostPaisaAsync(Guid productId)
    {
        var cost = await _db.StockLedgerEntries.AsNoTracking()
            .Where(x => x.ProductId == productId)
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                Quantity = group.Sum(x => x.QuantityMicroUnits),
                WeightedCost = group.Sum(x => x.QuantityMicroUnits * x.UnitCostPaisa)
            })
            .FirstOrDefaultAsync();

        return cost == null || cost.Quantity == 0
            ? 0
            : cost.WeightedCost / cost.Quantity;
    }

    /// <summary>
    /// Returns null when the tier name is unknown or the product has no row for it. Otherwise it
    /// converts paisa to a decimal, so 12550 becomes 125.50.
    /// </summary>
    private static decimal? GetTierPrice(
        IReadOnlyList<ProductPrice> prices,
        IReadOnlyDictionary<string, Guid> tierIds,
        Guid productId,
        string tierName)
    {
        if (!tierIds.TryGetValue(tierName, out var tierId))
            return null;
        var price = prices.FirstOrDefault(x => x.ProductId == productId && x.PriceTierId == tierId);
        return price == null ? null : price.PricePaisa / 100m;
    }

    /// <summary>
    /// Blank input is read as an empty object. String values are parsed with decimal.TryParse and
    /// numbers read directly. A missing property, another value kind or malformed JSON all yield 0,
    /// which is why callers treat non-positive results as absent.
    /// </summary>
    private static decimal TryReadDecimal(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            // TryGetProperty throws on a root that is not an object.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty(propertyName, out var value))
                return 0;
            return value.ValueKind == JsonValueKind.String
                ? decimal.TryParse(value.GetString(), out var parsed) ? parsed : 0
                : value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) ? number : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the value only when the property is a JSON string; anything else, or malformed JSON,
    /// gives null.
    /// </summary>
    private static string? TryReadString(string json, string propertyName)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            return doc.RootElement.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rounds half away from zero to whole paisa, so 12.345 becomes 1234.5 and then 1235.
    /// </summary>
    private static long ToPaisa(decimal amount) =>
        decimal.ToInt64(decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Rounds to whole micro-units, so 2.25 becomes 2,250,000.
    /// </summary>
    private static long ToMicroUnits(decimal quantity) =>
        decimal.ToInt64(decimal.Round(quantity * MicroUnit, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Uses the absolute quantity, so stock-out movements get a positive cost. For example,
    /// 1,500,000 micro-units at 120 paisa cost 180 paisa.
    /// </summary>
    private static long CalculateMovementCostPaisa(long quantityMicroUnits, long unitCostPaisa) =>
        (long)decimal.Round(
            (decimal)(Math.Abs(quantityMicroUnits) * unitCostPaisa) / MicroUnit,
            0,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// Clears the selections, inputs and lines, then recomputes the totals to zero. The loaded
    /// customer, tier and product lists are kept.
    /// </summary>
    private void Reset()
    {
        SelectedCustomer = null;
        NewCustomerName = string.Empty;
        NewCustomerPhone = string.Empty;
        NewCustomerAddress = string.Empty;
        InvoiceDiscountText = "0";
        Notes = string.Empty;
        ProductSearchText = string.Empty;
        SelectedProduct = null;
        QuantityText = "1";
        LineDiscountText = "0";
        Lines.Clear();
        RecalculateTotals();
    }

    [ObservableProperty]
    private string customerSearchText = string.Empty;

    [ObservableProperty]
    private string productSearchText = string.Empty;

    [ObservableProperty]
    private string newCustomerName = string.Empty;

    [ObservableProperty]
    private string newCustomerPhone = string.Empty;

    [ObservableProperty]
    private string newCustomerAddress = string.Empty;

    /// <summary>
    /// AddLine parses this through the language service and sets it back to "1" after each new
    /// line.
    /// </summary>
    [ObservableProperty]
    private string quantityText = "1";

    [ObservableProperty]
    private string lineDiscountText = "0";

    /// <summary>
    /// Any change recalculates the totals through OnInvoiceDiscountTextChanged; the amount is
    /// clamped there.
    /// </summary>
    [ObservableProperty]
    private string invoiceDiscountText = "0";

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public ObservableCollection<CustomerLookupViewModel> Customers { get; } = new();
    public ObservableCollection<PriceTierLookupViewModel> PriceTiers { get; } = new();
    public ObservableCollection<SalesProductViewModel> Products { get; } = new();
    /// <summary>
    /// Each line added by AddLine is subscribed to HandleLineChanged.
    /// </summary>
    public ObservableCollection<B2bInvoiceLineViewModel> Lines { get; } = new();

    /// <summary>
    /// Refreshed by the two change hooks below, since these are plain computed properties.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    partial void OnInvoiceDiscountTextChanged(string value) => RecalculateTotals();
    partial void OnVatRatePercentChanged(decimal value)
    {
        OnPropertyChanged(nameof(VatSummary));
        RecalculateTotals();
    }
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    /// <summary>
    /// Evaluated on each call. It is checked at initialization, when adding a customer or line, and
    /// before saving.
    /// </summary>
    private bool CanCreateSalesInvoice => _currentUserService.HasPermission("sales.invoice.create");

    /// <summary>
    /// The narrow product read used by LoadProductsAsync and passed on to BuildSalesProductsAsync.
    /// </summary>
    private sealed record ProductProjection(
        Guid Id,
        string Sku,
        string? PrimaryBarcode,
        string Name,
        Guid BaseUnitId,
        string DynamicAttributesJson);
}
