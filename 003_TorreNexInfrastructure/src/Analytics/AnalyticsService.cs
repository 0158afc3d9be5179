/*
 * Builds the owner dashboard figures and an Excel audit workbook from the application database.
 * Each public method opens its own context from the factory, disposes it on exit, and reads with
 * no-tracking queries one after another. Money is stored as whole paisa and divided by 100;
 * quantities are stored in millionths and divided by MicroUnit. The dashboard combines invoice and
 * customer totals, journal-line sums for the current month and a lookback window, a stock value,
 * trend series, category shares, a tax summary and the injected inventory alerts. The export adds
 * four sheets in a fixed order, styles them, and saves the workbook to a resolved path.
 */
using TorreNex.Application.Analytics;
using TorreNex.Application.Inventory;
using TorreNex.Application.Localization;
using TorreNex.Application.Printing;
using TorreNex.Domain.Commercial;
using TorreNex.Infrastructure.Persistence;
using TorreNex.Infrastructure.Printing;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Infrastructure.Analytics;

public sealed class AnalyticsService : IAnalyticsService
{
    /// <summary>
    /// Quantities are integers in millionths of a unit, so 2_500_000 stored micro units read as 2.5
    /// units.
    /// </summary>
    private const int MicroUnit = 1_000_000;
    
    // Max lookback (~10 years in ticks), used as a lower bound for the all-time ledger queries.
    private const long MaxLookbackTicks = 10L * 365 * 24 * 3600 * 10_000_000;

    /// <summary>
    /// The factory is kept instead of a context so that each call gets a fresh context that lives
    /// only for that call.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;
    private readonly IInventoryIntelligenceService _inventoryIntelligenceService;
    private readonly ILanguageService _languageService;

    public AnalyticsService(
        IDbContextFactory<AppDbContext> dbContextFactory,
        IInventoryIntelligenceService inventoryIntelligenceService,
        ILanguageService languageService)
    {
        _dbContextFactory = dbContextFactory;
        _inventoryIntelligenceService = inventoryIntelligenceService;
        _languageService = languageService;
    }

    /// <summary>
    /// All queries share one context and are awaited one at a time, since an EF Core context does
    /// not allow overlapping operations.
    /// </summary>
    public async Task<OwnerDashboardSnapshot> BuildOwnerDashboardAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);

        // Day is 1-based, so on the 17th this adds -16 days and lands on local midnight of the
        // 1st; the next line turns that into the UTC start of the month.
        var monthStartLocal = DateTime.Today.AddDays(1 - DateTime.Today.Day);
        var monthStartUtc = monthStartLocal.ToUniversalTime();
        var nowUtc = DateTime.UtcNow;

        // Covers every posted invoice ever. The cast to long? lets an empty set sum to null, which
        // ?? turns into 0.
        var totalSales = (decimal)(await db.SalesInvoices
            .AsNoTracking()
            .Where(x => x.Status == "Posted")
            .SumAsync(x => (long?)x.NetAmountPaisa, cancellationToken) ?? 0) / 100M;

        // Sums every customer's balance as stored, so any negative balance lowers the total.
        var totalReceivables = (decimal)(await db.Customers
            .AsNoTracking()
            .SumAsync(x => (long?)x.CurrentBalancePaisa, cancellationToken) ?? 0) / 100M;

        // Month lines run from the UTC month start up to, but excluding, nowUtc and are summed in
        // memory below.
        var monthLines = await LoadLedgerLinesAsync(db, monthStartUtc, nowUtc, cancellationToken);
        // Account 4000 is read credit-minus-debit and 5000 debit-minus-credit. For example,
        // revenue 50,000.00, COGS 30,000.00 and expenses 5,000.00 give a monthly profit of
        // 15,000.00.
        var monthlyRevenue = CreditBalance(monthLines, "4000");
        var cogs = DebitBalance(monthLines, "5000");
        var operatingExpenses = (decimal)monthLines
            .Where(x => x.AccountType == "Expense")
            .Sum(x => x.DebitPaisa - x.CreditPaisa) / 100m;
        var monthlyProfit = monthlyRevenue - cogs - operatingExpenses;

        // Math.Max keeps the tick count from going below DateTime.MinValue, so the constructor
        // never receives an out-of-range value.
        var safeStartUtc = new DateTime(
            Math.Max(DateTime.MinValue.Ticks, nowUtc.Ticks - MaxLookbackTicks),
            DateTimeKind.Utc);

        // These three sums use the same signs as the monthly figures but run in the database over
        // the whole lookback window, so entries older than the window are left out.
        var revenueAllRaw = await db.JournalLines
            .AsNoTracking()
            .Where(x => x.LedgerAccount.Code == "4000" && x.JournalEntry.EntryDateUtc >= safeStartUtc)
            .SumAsync(x => x.CreditPaisa - x.DebitPaisa, cancellationToken);
        var revenueAll = (decimal)revenueAllRaw / 100m;

        var cogsAllRaw = await db.JournalLines
            .AsNoTracking()
            .Where(x => x.LedgerAccount.Code == "5000" && x.JournalEntry.EntryDateUtc >= safeStartUtc)
            .SumAsync(x => x.DebitPaisa - x.CreditPaisa, cancellationToken);
        var cogsAll = (decimal)cogsAllRaw / 100m;

        var opExpAllRaw = await db.JournalLines
            .AsNoTracking()
            .Where(x => x.LedgerAccount.AccountType == "Expense" && x.JournalEntry.EntryDateUtc >= safeStartUtc)
            .SumAsync(x => x.DebitPaisa - x.CreditPaisa, cancellationToken);
        var opExpAll = (decimal)opExpAllRaw / 100m;

        // Net profit or loss uses the monthly formula over the lookback window.
        var netProfitLoss = revenueAll - cogsAll - opExpAll;

        var stockValue = await CalculateStockValueAsync(db, cancellationToken);
        // The weekly trend is derived from the 30 daily points, so it covers only those days.
        var dailyTrend = await BuildDailyTrendAsync(db, cancellationToken);
        var weeklyTrend = BuildWeeklyTrend(dailyTrend);
        var monthlyTrend = await BuildMonthlyTrendAsync(db, cancellationToken);
        var categoryPerformance = await BuildCategoryPerformanceAsync(db, cancellationToken);
        var taxSummary = await BuildTaxSummaryAsync(db, monthStartUtc, nowUtc, cancellationToken);
        var inventorySnapshot = await _inventoryIntelligenceService.BuildSnapshotAsync(
            new InventoryIntelligenceOptions(30, 30, 90, 250),
            cancellationToken);

        // GeneratedAtUtc is read after all queries have run, so it can be slightly later than the
        // nowUtc that bounds the month window.
        return new OwnerDashboardSnapshot(
            GeneratedAtUtc: DateTime.UtcNow,
            TotalSales: totalSales,
            TotalCreditReceivables: totalReceivables,
            CurrentStockValue: stockValue,
            MonthlyProfit: monthlyProfit,
            NetProfitLoss: netProfitLoss,
            CostOfGoodsSold: cogs,
            OperatingExpenses: operatingExpenses,
            TaxSummary: taxSummary,
            DailySalesTrend: dailyTrend,
            WeeklySalesTrend: weeklyTrend,
            MonthlySalesTrend: monthlyTrend,
            CategoryPerformance: categoryPerformance,
            LowStockAlerts: [.. inventorySnapshot.LowStockAlerts.Take(10)],
            ExpiryAlerts: [.. inventorySnapshot.ExpiryAlerts.Take(10)]);
    }

    /// <summary>
    /// Sheets are added in call order, which sets the tab order; each sheet method writes its
    /// header in row 1 and data from row 2.
    /// </summary>
    public async Task<PrintedDocumentResult> ExportGrandAuditReportAsync(string? targetFilePath = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        using var workbook = new XLWorkbook();

        await AddSalesSheetAsync(workbook, db, cancellationToken);
        await AddPurchasesSheetAsync(workbook, db, cancellationToken);
        await AddExpensesSheetAsync(workbook, db, cancellationToken);
        await AddCustomerBalancesSheetAsync(workbook, db, cancellationToken);

        // Freezing and auto-fitting run after every sheet is filled, so the column widths account
        // for the data.
        foreach (var sheet in workbook.Worksheets)
        {
            sheet.SheetView.FreezeRows(1);
            sheet.Columns().AdjustToContents();
        }

        var outputPath = ResolveOutputPath(targetFilePath, "grand-audit-report", "xlsx");
        workbook.SaveAs(outputPath);

        return new PrintedDocumentResult("GrandAuditExcel", outputPath, false, _languageService.Translate("Grand audit Excel workbook generated."));
    }

    /// <summary>
    /// A blank target gets a generated path. Otherwise the parent directory is created when the
    /// path has one, and the path is returned unchanged; a bare file name has no directory part and
    /// resolves against the working directory.
    /// </summary>
    private static string ResolveOutputPath(string? targetFilePath, string defaultPrefix, string extension)
    {
        if (string.IsNullOrWhiteSpace(targetFilePath))
        {
            return LocalDocumentPath.CreatePath(defaultPrefix, extension);
        }

        var directory = Path.GetDirectoryName(targetFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return targetFilePath;
    }

    /// <summary>
    /// Loads journal lines for a date range as ledger line projections.
    /// </summary>
    private static async Task<IReadOnlyList<LedgerLineProjection>> LoadLedgerLinesAsync(
        AppDbContext db,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken)
    {
        // The anonymous projection runs in SQL so only five columns are fetched; the record
        // instances are built in memory afterwards.
        var rows = await db.JournalLines
            .AsNoTracking()
            .Where(x => x.JournalEntry.EntryDateUtc >= startUtc && x.JournalEntry.EntryDateUtc < endUtc)
            .Select(x => new
            {
                Code = x.LedgerAccount.Code,
                Name = x.LedgerAccount.Name,
                AccountType = x.LedgerAccount.AccountType,
                DebitPaisa = x.DebitPaisa,
                CreditPaisa = x.CreditPaisa
            })
            .ToListAsync(cancellationToken);

        return rows
            .Select(x => new LedgerLineProjection(x.Code, x.Name, x.AccountType, x.DebitPaisa, x.CreditPaisa))
            .ToList();
    }

    /// <summary>
    /// Calculates stock value via database-level aggregation,
    /// avoiding the need to load all stock entries into memory.
    /// </summary>
    private static async Task<decimal> CalculateStockValueAsync(AppDbContext db, CancellationToken cancellationToken)
    {
        // Grouping by product, the signed quantities and quantity-times-cost products are summed
        // in the database, and only products with a positive net quantity are kept. The weighted
        // cost is in micro-units times paisa: 2,000,000 micro units at 1,250 paisa gives
        // 2,500,000,000, which becomes 2,500 paisa after dividing by MicroUnit, or 25.00.
        var productGroups = await db.StockLedgerEntries
            .AsNoTracking()
            .GroupBy(x => x.ProductId)
            .Select(g => new
            {
                Quantity = g.Sum(x => x.QuantityMicroUnits),
                WeightedCostPaisa = g.Sum(x => x.QuantityMicroUnits * x.UnitCostPaisa)
            })
            .Where(x => x.Quantity > 0)
            .ToListAsync(cancellationToken);

        return (decimal)productGroups.Sum(x => (decimal)x.WeightedCostPaisa / MicroUnit) / 100m;
    }

    /// <summary>
    /// Builds the daily sales trend for the last 30 days,
    /// projecting only Date + NetAmountPaisa, grouped in-memory by local date.
    /// </summary>
    private static async Task<IReadOnlyList<SalesTrendPoint>> BuildDailyTrendAsync(AppDbContext db, CancellationToken cancellationToken)
    {
        // The window is 30 local days ending today: from midnight 29 days ago up to, but
        // excluding, tomorrow's midnight.
        var startLocal = DateTime.Today.AddDays(-29);
        var endLocal = DateTime.Today.AddDays(1);
        // The local bounds are converted to UTC only for the query filter; grouping converts each
        // invoice time back to the machine's local date.
        var startUtc = DateTime.SpecifyKind(startLocal, DateTimeKind.Local).ToUniversalTime();
        var endUtc = DateTime.SpecifyKind(endLocal, DateTimeKind.Local).ToUniversalTime();

        var invoices = await db.SalesInvoices
            .AsNoTracking()
            .Where(x => x.Status == "Posted" && x.InvoiceDateUtc >= startUtc && x.InvoiceDateUtc < endUtc)
            .Select(x => new
            {
                x.InvoiceDateUtc,
                x.NetAmountPaisa
            })
            .ToListAsync(cancellationToken);

        // Group by local date in-memory
        var dailyGrouped = invoices
            .GroupBy(x => x.InvoiceDateUtc.ToLocalTime().Date)
            .ToDictionary(g => g.Key, g => (decimal)g.Sum(x => x.NetAmountPaisa) / 100m);

        // Each of the 30 days gets a point, with 0 where no invoice fell, so the series has no
        // gaps. Labels use the current culture's month names.
        var trend = new List<SalesTrendPoint>();
        for (var day = startLocal; day < endLocal; day = day.AddDays(1))
        {
            trend.Add(new SalesTrendPoint(day, day.ToString("dd MMM"), dailyGrouped.TryGetValue(day.Date, out var revenue) ? revenue : 0m));
        }

        return trend;
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so each day is keyed by the Sunday on or before it; a
    /// Wednesday the 12th maps to Sunday the 9th. Thirty days span five or six such weeks, and the
    /// first and last can be partial.
    /// </summary>
    private static List<SalesTrendPoint> BuildWeeklyTrend(IReadOnlyList<SalesTrendPoint> dailyTrend)
    {
        return dailyTrend
            .GroupBy(x => x.PeriodStart.Date.AddDays(-(int)x.PeriodStart.DayOfWeek))
            .OrderBy(x => x.Key)
            .Select(x => new SalesTrendPoint(x.Key, $"Wk {x.Key:dd MMM}", x.Sum(y => y.Revenue)))
            .ToList();
    }

    /// <summary>
    /// Builds the monthly sales trend for the last 12 months,
    /// projecting only Date + NetAmountPaisa, grouped in-memory by month.
    /// </summary>
    private static async Task<IReadOnlyList<SalesTrendPoint>> BuildMonthlyTrendAsync(AppDbContext db, CancellationToken cancellationToken)
    {
        // The window is twelve calendar months including the current one; in March it runs from
        // April of the previous year through March.
        var startLocal = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11);
        var endLocal = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);
        // Constructed DateTime values have Unspecified kind, so they are marked Local before
        // conversion to UTC.
        var startUtc = DateTime.SpecifyKind(startLocal, DateTimeKind.Local).ToUniversalTime();
        var endUtc = DateTime.SpecifyKind(endLocal, DateTimeKind.Local).ToUniversalTime();

        var invoices = await db.SalesInvoices
            .AsNoTracking()
            .Where(x => x.Status == "Posted" && x.InvoiceDateUtc >= startUtc && x.InvoiceDateUtc < endUtc)
            .Select(x => new
            {
                x.InvoiceDateUtc,
                x.NetAmountPaisa
            })
            .ToListAsync(cancellationToken);

        // Group by local month in-memory
        var monthlyGrouped = invoices
            .GroupBy(x => { 
                var local = x.InvoiceDateUtc.ToLocalTime(); 
                return new DateTime(local.Year, local.Month, 1); 
            })
            .ToDictionary(g => g.Key, g => (decimal)g.Sum(x => x.NetAmountPaisa) / 100m);

        var points = new List<SalesTrendPoint>();
        for (var month = startLocal; month < endLocal; month = month.AddMonths(1))
        {
            // This yields exactly twelve points, with 0 for months without posted sales.
            points.Add(new SalesTrendPoint(month, month.ToString("MMM yy"), monthlyGrouped.TryGetValue(month, out var revenue) ? revenue : 0m));
        }

        return points;
    }

    /// <summary>
    /// Revenue and quantity are summed in the database over all posted lines, grouped by category
    /// name, so products without a category share the null key and categories with the same name
    /// merge.
    /// </summary>
    private async Task<IReadOnlyList<CategoryPerformanceItem>> BuildCategoryPerformanceAsync(AppDbContext db, CancellationToken cancellationToken)
    {
        var groupedData = await db.SalesInvoiceLines
            .AsNoTracking()
            .Where(x => x.SalesInvoice.Status == "Posted")
            .GroupBy(x => x.Product.Category != null ? x.Product.Category.Name : null)
            .Select(g => new
            {
                CategoryName = g.Key,
                RevenuePaisa = g.Sum(x => x.LineTotalPaisa),
                QuantityMicroUnits = g.Sum(x => x.QuantityMicroUnits)
            })
            .OrderByDescending(x => x.RevenuePaisa)
            .ToListAsync(cancellationToken);

        // For example, a category with 25,000 paisa out of a 100,000 paisa total gets a 25 percent
        // share.
        var totalRevenuePaisa = groupedData.Sum(x => x.RevenuePaisa);

        var results = new List<CategoryPerformanceItem>();
        // The null key is shown as a translated label, and a zero total gives every share as 0
        // instead of dividing by zero.
        results.AddRange(groupedData.Select(x => new CategoryPerformanceItem(
                CategoryName: x.CategoryName ?? _languageService.Translate("Uncategorized"),
                Revenue: (decimal)x.RevenuePaisa / 100m,
                QuantitySold: (decimal)x.QuantityMicroUnits / MicroUnit,
                RevenueSharePercent: totalRevenuePaisa > 0 ? x.RevenuePaisa * 100m / totalRevenuePaisa : 0m)));

        return results;
    }

    /// <summary>
    /// Unlike the trend queries, the end bound here is inclusive. Taxable sales are net minus tax
    /// per invoice, floored at 0: a net of 11,500 paisa with 1,500 tax gives 100.00 taxable, 15.00
    /// tax and a 15.00 percent rate.
    /// </summary>
    private static async Task<TaxSummaryDto> BuildTaxSummaryAsync(AppDbContext db, DateTime startUtc, DateTime endUtc, CancellationToken cancellationToken)
    {
        var sumData = await db.SalesInvoices
            .AsNoTracking()
            .Where(x => x.Status == "Posted" && x.InvoiceDateUtc >= startUtc && x.InvoiceDateUtc <= endUtc)
            .Select(x => new
            {
                x.NetAmountPaisa,
                x.TaxPaisa
            })
            .ToListAsync(cancellationToken);

        var taxCollected = (decimal)sumData.Sum(x => x.TaxPaisa) / 100m;
        var taxableSales = (decimal)sumData.Sum(x => Math.Max(0, x.NetAmountPaisa - x.TaxPaisa)) / 100m;
        var effectiveRate = taxableSales <= 0 ? 0 : Math.Round((taxCollected * 100m) / taxableSales, 2);

        return new TaxSummaryDto(
            TaxableSales: taxableSales,
            VatCollected: taxCollected,
            AverageVatRatePercent: effectiveRate,
            FromDate: startUtc.ToLocalTime().Date,
            ToDate: endUtc.ToLocalTime().Date);
    }

    /// <summary>
    /// Lines of every status are included, and the status is shown in the last column. Rows are the
    /// newest 10,000 by invoice date, and the customer name falls back to the invoice's display
    /// name when no customer is linked.
    /// </summary>
    private async Task AddSalesSheetAsync(XLWorkbook workbook, AppDbContext db, CancellationToken cancellationToken)
    {
        var sheet = workbook.Worksheets.Add(_languageService.Translate("Sales"));
        AddHeader(sheet, new[]
        {
            _languageService.Translate("Invoice"),
            _languageService.Translate("Date"),
            _languageService.Translate("Customer"),
            _languageService.Translate("Product"),
            _languageService.Translate("Qty"),
            _languageService.Translate("Unit"),
            _languageService.Translate("Line Total"),
            _languageService.Translate("Discount"),
            _languageService.Translate("Tax"),
            _languageService.Translate("Status")
        });

        var lines = await db.SalesInvoiceLines
            .AsNoTracking()
            .Select(x => new
            {
                x.SalesInvoice.InvoiceNo,
                x.SalesInvoice.InvoiceDateUtc,
                Customer = x.SalesInvoice.Customer != null ? x.SalesInvoice.Customer.Name : x.SalesInvoice.DisplayCustomerName,
                Product = x.Product.Name,
                QuantityMicroUnits = (long?)x.QuantityMicroUnits ?? 0L,
                UnitPricePaisa = (long?)x.UnitPricePaisa ?? 0L,
                LineTotalPaisa = (long?)x.LineTotalPaisa ?? 0L,
                DiscountPaisa = (long?)x.DiscountPaisa ?? 0L,
                TaxPaisa = (long?)x.TaxPaisa ?? 0L,
                x.SalesInvoice.Status
            })
            .OrderByDescending(x => x.InvoiceDateUtc)
            .Take(10000)
            .ToListAsync(cancellationToken);

        // Data starts at row 2 because AddHeader fills row 1; dates are written in local time.
        for (var index = 0; index < lines.Count; index++)
        {
            var row = index + 2;
            var item = lines[index];
            sheet.Cell(row, 1).Value = item.InvoiceNo;
            sheet.Cell(row, 2).Value = item.InvoiceDateUtc.ToLocalTime();
            sheet.Cell(row, 3).Value = item.Customer;
            sheet.Cell(row, 4).Value = item.Product;
            sheet.Cell(row, 5).Value = (decimal)item.QuantityMicroUnits / MicroUnit;
            sheet.Cell(row, 6).Value = (decimal)item.UnitPricePaisa / 100m;
            sheet.Cell(row, 7).Value = (decimal)item.LineTotalPaisa / 100m;
            sheet.Cell(row, 8).Value = (decimal)item.DiscountPaisa / 100m;
            sheet.Cell(row, 9).Value = (decimal)item.TaxPaisa / 100m;
            sheet.Cell(row, 10).Value = item.Status;
        }
    }

    /// <summary>
    /// The inner join drops any purchase invoice whose SupplierId matches no supplier; the newest
    /// 10,000 remaining invoices are exported.
    /// </summary>
    private async Task AddPurchasesSheetAsync(XLWorkbook workbook, AppDbContext db, CancellationToken cancellationToken)
    {
        var sheet = workbook.Worksheets.Add(_languageService.Translate("Purchases"));
        AddHeader(sheet, new[]
        {
            _languageService.Translate("Invoice"),
            _languageService.Translate("Date"),
            _languageService.Translate("Supplier"),
            _languageService.Translate("Net"),
            _languageService.Translate("Status")
        });

        var invoices = await db.PurchaseInvoices
            .AsNoTracking()
            .Join(
                db.Suppliers.AsNoTracking(),
                invoice => invoice.SupplierId,
                supplier => supplier.Id,
                (invoice, supplier) => new { invoice, supplier })
            .OrderByDescending(x => x.invoice.InvoiceDateUtc)
            .Select(x => new
            {
                x.invoice.InvoiceNo,
                x.invoice.InvoiceDateUtc,
                Supplier = x.supplier.Name,
                x.invoice.NetAmountPaisa,
                x.invoice.Status
            })
            .Take(10000)
            .ToListAsync(cancellationToken);

        for (var index = 0; index < invoices.Count; index++)
        {
            var row = index + 2;
            var item = invoices[index];
            sheet.Cell(row, 1).Value = item.InvoiceNo;
            sheet.Cell(row, 2).Value = item.InvoiceDateUtc.ToLocalTime();
            sheet.Cell(row, 3).Value = item.Supplier;
            sheet.Cell(row, 4).Value = (decimal)item.NetAmountPaisa / 100m;
            sheet.Cell(row, 5).Value = item.Status;
        }
    }

    /// <summary>
    /// Each qualifying debit line becomes its own row, so an entry with several debit lines appears
    /// more than once; the newest 10,000 rows are kept.
    /// </summary>
    private async Task AddExpensesSheetAsync(XLWorkbook workbook, AppDbContext db, CancellationToken cancellationToken)
    {
        var sheet = workbook.Worksheets.Add(_languageService.Translate("Expenses"));
        AddHeader(sheet, new[]
        {
            _languageService.Translate("Date"),
            _languageService.Translate("Category"),
            _languageService.Translate("Account"),
            _languageService.Translate("Reference"),
            _languageService.Translate("Amount")
        });

        // AccountingService.RecordExpenseAsync records an expense as a journal entry; its debit
        // line carries the expense account and the amount, the voucher number is the reference.
        var expenses = await db.JournalLines
            .AsNoTracking()
            .Where(x => x.JournalEntry.SourceDocumentType == "OperationalExpense" && x.DebitPaisa > 0)
            .OrderByDescending(x => x.JournalEntry.EntryDateUtc)
            .Select(x => new
            {
                ExpenseDateUtc = x.JournalEntry.EntryDateUtc,
                Category = x.LedgerAccount.Name,
                Account = x.LedgerAccount.Code,
                ReferenceNo = x.JournalEntry.VoucherNo,
                AmountPaisa = x.DebitPaisa
            })
            .Take(10000)
            .ToListAsync(cancellationToken);

        for (var index = 0; index < expenses.Count; index++)
        {
            var row = index + 2;
            var item = expenses[index];
            sheet.Cell(row, 1).Value = item.ExpenseDateUtc.ToLocalTime();
            sheet.Cell(row, 2).Value = item.Category;
            sheet.Cell(row, 3).Value = item.Account;
            sheet.Cell(row, 4).Value = item.ReferenceNo;
            sheet.Cell(row, 5).Value = (decimal)item.AmountPaisa / 100m;
        }
    }

    /// <summary>
    /// Every customer is exported, sorted by name, with no row cap.
    /// </summary>
    private async Task AddCustomerBalancesSheetAsync(XLWorkbook workbook, AppDbContext db, CancellationToken cancellationToken)
    {
        var sheet = workbook.Worksheets.Add(_languageService.Translate("Customer Balances"));
        AddHeader(sheet, new[]
        {
            _languageService.Translate("Customer"),
            _languageService.Translate("Phone"),
            _languageService.Translate("Credit Limit"),
            _languageService.Translate("Current Due"),
            _languageService.Translate("Available Credit"),
            _languageService.Translate("Loyalty Points")
        });

        var customers = await db.Customers
            .AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new
            {
                x.Name,
                x.Phone,
                x.CreditLimitPaisa,
                x.CurrentBalancePaisa,
                x.LoyaltyPointsBalance
            })
            .ToListAsync(cancellationToken);

        for (var index = 0; index < customers.Count; index++)
        {
            var row = index + 2;
            var item = customers[index];
            sheet.Cell(row, 1).Value = item.Name;
            sheet.Cell(row, 2).Value = item.Phone;
            sheet.Cell(row, 3).Value = (decimal)item.CreditLimitPaisa / 100m;
            sheet.Cell(row, 4).Value = (decimal)item.CurrentBalancePaisa / 100m;
            // Available credit is floored at 0: a 5,000.00 limit with 6,200.00 due shows 0.
            sheet.Cell(row, 5).Value = (decimal)Math.Max(0, item.CreditLimitPaisa - item.CurrentBalancePaisa) / 100m;
            sheet.Cell(row, 6).Value = item.LoyaltyPointsBalance;
        }
    }

    /// <summary>
    /// Cells are 1-based, so header i goes to column i+1 of row 1, in bold on a light grey fill.
    /// </summary>
    private static void AddHeader(IXLWorksheet sheet, IReadOnlyList<string> headers)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            sheet.Cell(1, index + 1).Value = headers[index];
            sheet.Cell(1, index + 1).Style.Font.Bold = true;
            sheet.Cell(1, index + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E5E7EB");
        }
    }

    /// <summary>
    /// These helpers filter rows by account code and sum the signed paisa amounts. CreditBalance
    /// suits credit-normal accounts such as 4000, and DebitBalance suits debit-normal accounts such
    /// as 5000.
    /// </summary>
    private static decimal CreditBalance(IEnumerable<LedgerLineProjection> rows, string code)
        => (decimal)rows.Where(x => x.AccountCode == code).Sum(x => x.CreditPaisa - x.DebitPaisa) / 100m;

    private static decimal DebitBalance(IEnumerable<LedgerLineProjection> rows, string code)
        => (decimal)rows.Where(x => x.AccountCode == code).Sum(x => x.DebitPaisa - x.CreditPaisa) / 100m;

    /// <summary>
    /// The account name is carried along but is not read by any calculation here.
    /// </summary>
    private sealed record LedgerLineProjection(
        string AccountCode,
        string AccountName,
        string AccountType,
        long DebitPaisa,
        long CreditPaisa);
}
