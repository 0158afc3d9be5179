/*
 * Loads up to 300 product serial records for an inventory page, optionally filtered by a search
 * term, and adds to each the latest sale, the buyer's name, and the warranty length and status.
 * RefreshAsync runs these steps in order: the permission check, the feature gate, the serial
 * query, sales-invoice outflows from the stock ledger, the matching invoices, then the customers.
 * Each query is narrowed to ids gathered by the step before it, and the results are joined in
 * memory into row view models. InitializeAsync and the search command both call RefreshAsync.
 * Outcomes and errors are reported through StatusMessage instead of being thrown.
 */
using System.Collections.ObjectModel;
using TorreNex.Application.Abstractions;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using TorreNex.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed partial class SerialWarrantyViewModel : ObservableObject, IWorkspacePage
{
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Set for the length of a refresh and cleared in the finally block. A refresh started while it
    /// is true returns at once and is not queued.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Rebuilt on every successful refresh: it is cleared just before the new rows are added, so it
    /// never mixes old and new results.
    /// </summary>
    public ObservableCollection<SerialWarrantyRowViewModel> Serials { get; } = new();

    [ObservableProperty]
    private string searchText = "";

    [ObservableProperty]
    private string statusMessage = "";

    public SerialWarrantyViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _featureGate = featureGate;
        _currentUserService = currentUserService;
    }

    public string Title => Tr.Get("Serials & Warranty");

    public string Subtitle => Tr.Get("Serial number ownership, warranty period and product traceability");

    public string RefreshLabel => Tr.Get("Refresh");

    public string SearchLabel => Tr.Get("Search");

    public string SearchHint => Tr.Get("Search IMEI / serial number, SKU or product");

    public string SkuLabel => Tr.Get("SKU");

    public string ProductLabel => Tr.Get("Product");

    public string SerialLabel => Tr.Get("Serial");

    public string BatchLabel => Tr.Get("Batch");

    public string CustomerLabel => Tr.Get("Customer");

    public string SaleDateLabel => Tr.Get("Sale Date");

    public string WarrantyLabel => Tr.Get("Warranty");

    public string StartLabel => Tr.Get("Start");

    public string EndLabel => Tr.Get("End");

    public string StatusLabel => Tr.Get("Status");

    public async Task InitializeAsync(
        object? parameter = null,
        CancellationToken cancellationToken = default)
    {
        // Without permission, no query runs and any rows already in Serials are left as they are.
        if (!CanViewInventory)
        {
            StatusMessage = Tr.Get("You do not have permission to view inventory.");
            return;
        }

        await RefreshAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task SearchAsync(CancellationToken cancellationToken)
    {
        await RefreshAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (IsBusy)
            return;

        if (!CanViewInventory)
        {
            StatusMessage = Tr.Get("You do not have permission to view inventory.");
            return;
        }

        IsBusy = true;
        StatusMessage = "";

        try
        {
            // When the feature is off, the list is cleared so that rows from an earlier refresh do
            // not stay on screen.
            var serialTrackingEnabled = await _featureGate
                .IsEnabledAsync(FeatureKey.SerialWarrantyTracking, cancellationToken);
            if (!serialTrackingEnabled)
            {
                Serials.Clear();
                StatusMessage = Tr.Get("Serial and warranty tracking is disabled for this business profile.");
                return;
            }

            IQueryable<ProductSerial> query = _db.ProductSerials
                .AsNoTracking()
                .Include(x => x.Product)
                .Include(x => x.ProductBatch);

            // A blank or whitespace-only search applies no filter. Otherwise the term is trimmed
            // and wrapped, so "  4521 " becomes "%4521%". That pattern matches any serial number,
            // product name or SKU containing 4521.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var pattern = $"%{SearchText.Trim()}%";

                query = query.Where(x =>
                    EF.Functions.Like(
                        x.SerialNumber,
                        pattern) ||
                    EF.Functions.Like(
                        x.Product.Name,
                        pattern) ||
                    EF.Functions.Like(
                        x.Product.Sku,
                        pattern));
            }

            // Null warranty end dates sort as DateOnly.MaxValue, so serials with no end date come
            // last. The earliest end dates come first, ties are broken by product name, and the
            // result is cut to 300 rows. BatchNo is an empty string when the serial has no batch.
            var serialRows = await query
                .OrderBy(x => x.WarrantyEndDate ?? DateOnly.MaxValue)
                .ThenBy(x => x.Product.Name)
                .Take(300)
                .Select(x => new
                {
                    x.Id,
                    x.SerialNumber,
                    x.WarrantyStartDate,
                    x.WarrantyEndDate,
                    ProductName = x.Product.Name,
                    x.Product.Sku,
                    BatchNo = x.ProductBatch == null
                        ? ""
                        : x.ProductBatch.BatchNo
                })
                .ToListAsync(cancellationToken);

            var serialIds = serialRows
                .Select(x => x.Id)
                .ToList();
            // A sale here is a ledger entry with negative quantity, source type "SalesInvoice" and
            // a source id. The Contains over serialIds limits the query to the serials loaded
            // above.
            var soldRows = await _db.StockLedgerEntries
                .AsNoTracking()
                .Where(x =>
                    x.ProductSerialId != null &&
                    serialIds.Contains(x.ProductSerialId.Value) &&
                    x.QuantityMicroUnits < 0 &&
                    x.SourceDocumentType == "SalesInvoice" &&
                    x.SourceDocumentId != null)
                .ToListAsync(cancellationToken);
            // Grouping runs in memory after the fetch. For each serial, the outflow with the
            // newest OccurredAtUtc is kept, so a serial sold more than once shows only its latest
            // invoice.
            var latestSaleBySerial = soldRows
                .GroupBy(x => x.ProductSerialId!.Value)
                .Select(group => group
                    .OrderByDescending(x => x.OccurredAtUtc)
                    .Select(x => new
                    {
                        SerialId = group.Key,
                        SalesInvoiceId = x.SourceDocumentId!.Value,
                        x.OccurredAtUtc
                    })
                    .First())
                .ToList();
            // Distinct is needed because one invoice can cover several serials.
            var invoiceIds = latestSaleBySerial
                .Select(x => x.SalesInvoiceId)
                .Distinct()
                .ToList();
            var invoiceRows = await _db.SalesInvoices
                .AsNoTracking()
                .Where(x => invoiceIds.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    x.InvoiceDateUtc,
                    x.CustomerId
                })
                .ToListAsync(cancellationToken);
            // Invoices without a customer add no id here, and their rows later fall back to "Not
            // sold".
            var customerIds = invoiceRows
                .Where(x => x.CustomerId != null)
                .Select(x => x.CustomerId!.Value)
                .Distinct()
                .ToList();
            var customerNamesById = await _db.Customers
                .AsNoTracking()
                .Where(x => customerIds.Contains(x.Id))
                .Select(x => new { x.Id, x.Name })
                .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
            // Keys are unique because latestSaleBySerial holds one entry per serial group.
            var latestSaleBySerialId = latestSaleBySerial
                .ToDictionary(x => x.SerialId);
            var invoicesById = invoiceRows
                .ToDictionary(x => x.Id);
            // Computed once, so every row's status is judged against the same local date.
            var today = DateOnly.FromDateTime(DateTime.Today);

            Serials.Clear();

            foreach (var x in serialRows)
            {
                // When the serial has no matching sale, latestSale stays null and both invoice and
                // customer resolve to nothing.
                latestSaleBySerialId.TryGetValue(x.Id, out var latestSale);
                var invoice = latestSale is not null &&
                    invoicesById.TryGetValue(
                        latestSale.SalesInvoiceId,
                        out var invoiceLookup)
                    ? invoiceLookup
                    : null;
                string customerName;
                // "Not sold" also appears when an invoice exists but has no customer, or when its
                // customer id was not found.
                if (invoice?.CustomerId is { } customerId
                    && customerNamesById.TryGetValue(customerId, out var resolvedName))
                {
                    customerName = resolvedName;
                }
                else
                {
                    customerName = Tr.Get("Not sold");
                }

                // The sale date is the invoice date converted to local time. Every missing date is
                // shown as "-".
                Serials.Add(new SerialWarrantyRowViewModel(
                    x.Id,
                    x.Sku,
                    x.ProductName,
                    x.SerialNumber,
                    x.BatchNo,
                    customerName,
                    invoice?.InvoiceDateUtc
                        .ToLocalTime()
                        .ToString("dd MMM yyyy") ?? "-",
                    x.WarrantyStartDate?.ToString("dd MMM yyyy") ?? "-",
                    x.WarrantyEndDate?.ToString("dd MMM yyyy") ?? "-",
                    BuildWarrantyDuration(
                        x.WarrantyStartDate,
                        x.WarrantyEndDate),
                    BuildWarrantyStatus(x.WarrantyEndDate, today)));
            }

            StatusMessage = Serials.Count == 0
                ? Tr.Get("No serial records matched the current search.")
                : string.Format(Tr.Get("{0} serial records loaded."), Serials.Count);
        }
        catch (Exception ex)
        {
            // If the failure happens before Serials.Clear, the previous rows stay visible next to
            // the error text.
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string BuildWarrantyDuration(
        DateOnly? warrantyStartDate,
        DateOnly? warrantyEndDate)
    {
        if (warrantyStartDate is null || warrantyEndDate is null)
            return Tr.Get("Not set");

        // A negative span, where the end is before the start, is clamped to 0.
        var dayCount = Math.Max(
            0,
            warrantyEndDate.Value.DayNumber -
            warrantyStartDate.Value.DayNumber);
        // Integer division by 30 truncates. For example, 365 days gives 12 months, 45 days gives 1
        // month, 29 days stays "29 days", and equal dates give "0 days".
        var monthCount = dayCount / 30;

        if (monthCount >= 1)
        {
            return string.Format(
                Tr.Get(monthCount == 1 ? "{0} month" : "{0} months"),
                monthCount);
        }

        return string.Format(
            Tr.Get(dayCount == 1 ? "{0} day" : "{0} days"),
            dayCount);
    }

    private static string BuildWarrantyStatus(
        DateOnly? warrantyEndDate,
        DateOnly today)
    {
        if (warrantyEndDate is null)
            return Tr.Get("Not set");

        // A warranty counts as expired only when its end date is strictly before today, so one
        // ending today still shows "Valid".
        return warrantyEndDate < today
            ? Tr.Get("Expired")
            : Tr.Get("Valid");
    }

    /// <summary>
    /// Evaluated again on each access, so a permission change takes effect at the next
    /// InitializeAsync or refresh.
    /// </summary>
    private bool CanViewInventory =>
        _currentUserService.HasPermission("inventory.view");
}
