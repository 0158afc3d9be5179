/*
 * Loads and shows an accounting reports dashboard and exports its tables to PDF or Excel files. A
 * refresh first copies an analytics snapshot into the headline figures, charts and alert lists. It
 * then reads this month's journal lines for the profit-and-loss and expense figures, and reads the
 * cash book and stock ledger from the database. Each export builds a report document from the rows
 * currently held in the collections, asks for a save path and passes the document to the printing
 * or Excel service. Every command checks the report permission first and reports its outcome
 * through StatusMessage.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.IO;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Accounting;
using TorreNex.Application.Analytics;
using TorreNex.Application.Inventory;
using TorreNex.Application.Localization;
using TorreNex.Application.Printing;
using TorreNex.Application.Reports;
using TorreNex.Domain.Accounting;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using SkiaSharp;

namespace TorreNex.Desktop.ViewModels.Accounting;

public sealed partial class ReportsDashboardViewModel : ObservableObject, IWorkspacePage
{
    private const int MicroUnit = 1_000_000;

    /// <summary>
    /// The database context is queried directly for the ledger, cash book and stock rows, while the
    /// analytics service supplies the owner snapshot and the grand audit workbook.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IAccountingService _accountingService;
    private readonly IPrintingService _printingService;
    private readonly IExcelReportExportService _excelReportExportService;
    private readonly IAnalyticsService _analyticsService;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property that raises change
    /// notifications, so the view rebinds when a refresh assigns it.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private decimal todaysRevenue;

    [ObservableProperty]
    private decimal monthlyNetProfit;

    [ObservableProperty]
    private decimal totalReceivables;

    [ObservableProperty]
    private decimal totalInventoryValuation;

    [ObservableProperty]
    private decimal netProfitLoss;

    [ObservableProperty]
    private decimal vatCollected;

    [ObservableProperty]
    private decimal taxableSales;

    [ObservableProperty]
    private decimal averageVatRatePercent;

    /// <summary>
    /// These collections are get-only and are refilled in place by the load methods, so the view
    /// keeps one bound instance across refreshes.
    /// </summary>
    public ObservableCollection<ProfitLossRowViewModel> ProfitLossRows { get; } = new();
    public ObservableCollection<CashBookRowViewModel> CashBookRows { get; } = new();
    public ObservableCollection<InventoryValuationRowViewModel> InventoryValuationRows { get; } = new();
    public ObservableCollection<CategoryPerformanceItem> CategoryPerformanceRows { get; } = new();
    public ObservableCollection<LowStockAlertItem> LowStockAlerts { get; } = new();
    public ObservableCollection<ExpiryAlertItem> ExpiryAlerts { get; } = new();

    /// <summary>
    /// The chart arrays are replaced whole on each load rather than edited; the new array raises a
    /// change notification and the chart redraws.
    /// </summary>
    [ObservableProperty]
    private ISeries[] revenueSeries = Array.Empty<ISeries>();

    [ObservableProperty]
    private Axis[] revenueXAxes = Array.Empty<Axis>();

    [ObservableProperty]
    private Axis[] revenueYAxes = Array.Empty<Axis>();

    [ObservableProperty]
    private ISeries[] expenseSeries = Array.Empty<ISeries>();

    [ObservableProperty]
    private ISeries[] categorySeries = Array.Empty<ISeries>();

    [ObservableProperty]
    private string statusMessage = "";

    public ReportsDashboardViewModel(
        AppDbContext db,
        IAccountingService accountingService,
        IPrintingService printingService,
        IExcelReportExportService excelReportExportService,
        IAnalyticsService analyticsService,
        ILanguageService languageService,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _accountingService = accountingService;
        _printingService = printingService;
        _excelReportExportService = excelReportExportService;
        _analyticsService = analyticsService;
        _languageService = languageService;
        _currentUserService = currentUserService;
        // Raising PropertyChanged with an empty name tells WPF bindings that every property may
        // have changed, so Title, Subtitle and Labels are read again in the new language.
        _languageService.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    public string Title => _languageService.Translate("Reports");
    public string Subtitle => _languageService.Translate("Reports subtitle");
    /// <summary>
    /// The view looks up translated captions from this dictionary, so it must be re-read after a
    /// language change.
    /// </summary>
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Generated hook: HasStatus is computed, so it needs its own notification whenever
    /// StatusMessage changes.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to view reports.");
            return;
        }

        // The system-account setup runs once, before the first load, because the loads below read
        // journal lines by fixed account codes.
        await _accountingService.EnsureSystemAccountsAsync(cancellationToken);
        await RefreshAsync();
    }

    /// <summary>
    /// The generated RefreshCommand binds to this method; it is also called directly by
    /// InitializeAsync.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to view reports.");
            return;
        }

        IsBusy = true;
        // The old message is cleared first, so a failure shows only the new exception text.
        StatusMessage = "";
        try
        {
            await LoadDashboardAsync();
            StatusMessage = _languageService.Translate("Reports refreshed.");
        }
        catch (Exception ex)
        {
            // Any failure in the queries or the analytics call is shown as the exception message
            // rather than thrown to the view.
            StatusMessage = ex.Message;
        }
        finally
        {
            // IsBusy is reset in finally, so a failed load still re-enables the UI.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportProfitLossPdfAsync()
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to export reports.");
            return;
        }

        // The document is built from ProfitLossRows as it stands, so the export shows the last
        // refresh, or an empty table if none has run yet.
        await ExportPdfAsync(BuildProfitLossDocument());
    }

    [RelayCommand]
    private async Task ExportProfitLossExcelAsync()
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to export reports.");
            return;
        }

        await ExportExcelAsync(BuildProfitLossDocument());
    }

    [RelayCommand]
    private async Task ExportCashBookPdfAsync()
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to export reports.");
            return;
        }

        await ExportPdfAsync(BuildCashBookDocument());
    }

    [RelayCommand]
    private async Task ExportCashBookExcelAsync()
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to export reports.");
            return;
        }

        await ExportExcelAsync(BuildCashBookDocument());
    }

    [RelayCommand]
    private async Task ExportInventoryPdfAsync()
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to export reports.");
            return;
        }

        await ExportPdfAsync(BuildInventoryValuationDocument());
    }

    [RelayCommand]
    private async Task ExportInventoryExcelAsync()
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to export reports.");
            return;
        }

        await ExportExcelAsync(BuildInventoryValuationDocument());
    }

    [RelayCommand]
    private async Task ExportGrandAuditExcelAsync()
    {
        if (!CanViewReports)
        {
            StatusMessage = _languageService.Translate("You do not have permission to export reports.");
            return;
        }

        IsBusy = true;
        StatusMessage = "";
        try
        {
            // Cancelling the dialog returns null, and the early return leaves the status empty;
            // the finally block still clears IsBusy.
            var path = ShowSaveFileDialog(_languageService.Translate("Grand Audit Report"), "xlsx", "Excel Workbook (*.xlsx)|*.xlsx");
            if (path is null)
            {
                return;
            }

            var result = await _analyticsService.ExportGrandAuditReportAsync(path);
            // The service's message is passed through translation and followed by the file path it
            // wrote.
            StatusMessage = _languageService.Translate(result.Message) + " " + result.OutputPath;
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

    private async Task LoadDashboardAsync(CancellationToken cancellationToken = default)
    {
        var owner = await _analyticsService.BuildOwnerDashboardAsync(cancellationToken);
        // The snapshot is applied first, and the steps below overwrite TotalInventoryValuation, so
        // the stock-ledger total is the one left on screen.
        ApplyOwnerSnapshot(owner);

        // The month window starts at local midnight on the first day of the current month. On the
        // 17th, it runs from the 1st at 00:00 local time to now, with both ends converted to UTC
        // to match the stored entry dates.
        var monthStartLocal = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeKind.Local);
        var monthStartUtc = monthStartLocal.ToUniversalTime();
        var monthLines = await LoadLedgerLinesAsync(monthStartUtc, DateTime.UtcNow, cancellationToken);
        // Revenue is the credit-minus-debit balance of lines coded 4000, and cost of sales is the
        // debit-minus-credit balance of lines coded 5000.
        var revenue = CreditBalance(monthLines, "4000");
        var cogs = DebitBalance(monthLines, "5000");
        // Every line of an Expense-type account counts, including those whose net is negative,
        // unlike the pie below, which keeps only positive accounts.
        var operatingExpenses = monthLines.Where(x => x.AccountType == "Expense").Sum(x => x.DebitPaisa - x.CreditPaisa) / 100m;
        LoadExpenseBreakdown(monthLines);

        LoadProfitAndLoss(revenue, cogs, operatingExpenses);
        await LoadCashBookAsync(cancellationToken);
        await LoadInventoryValuationAsync(cancellationToken);
    }

    /// <summary>
    /// Copies the analytics snapshot into the headline figures, rebuilds the sales and category
    /// charts, and refills the category and alert lists.
    /// </summary>
    private void ApplyOwnerSnapshot(OwnerDashboardSnapshot snapshot)
    {
        // The daily trend ends on today, so its last point is today's revenue.
        TodaysRevenue = snapshot.DailySalesTrend.LastOrDefault()?.Revenue ?? 0m;
        TotalReceivables = snapshot.TotalCreditReceivables;
        TotalInventoryValuation = snapshot.CurrentStockValue;
        MonthlyNetProfit = snapshot.MonthlyProfit;
        NetProfitLoss = snapshot.NetProfitLoss;
        VatCollected = snapshot.TaxSummary.VatCollected;
        TaxableSales = snapshot.TaxSummary.TaxableSales;
        AverageVatRatePercent = snapshot.TaxSummary.AverageVatRatePercent;

        // The line series and the X-axis labels come from the same trend list in the same order,
        // so each label sits under its revenue point.
        RevenueSeries =
        [
            new LineSeries<decimal>
            {
                Name = _languageService.Translate("Daily Sales"),
                Values = snapshot.DailySalesTrend.Select(x => x.Revenue).ToList(),
                GeometrySize = 8,
                Fill = null
            }
        ];
        RevenueXAxes =
        [
            new Axis
            {
                Labels = snapshot.DailySalesTrend.Select(x => x.Label).ToList(),
                LabelsRotation = 15
            }
        ];
        RevenueYAxes =
        [
            new Axis
            {
                // The Y-axis shows whole amounts with group separators, for example 12500 as "BDT
                // 12,500" in an English culture.
                Labeler = value => $"BDT {value:N0}"
            }
        ];

        // The table keeps every category, while the pie below drops categories whose revenue is
        // zero or less, since they would draw no slice.
        CategoryPerformanceRows.Clear();
        foreach (var row in snapshot.CategoryPerformance)
        {
            CategoryPerformanceRows.Add(row);
        }

        CategorySeries = snapshot.CategoryPerformance
            .Where(x => x.Revenue > 0m)
            .Select(x => (ISeries)new PieSeries<decimal>
            {
                Name = x.CategoryName,
                Values = new[] { x.Revenue }
            })
            .ToArray();

        LowStockAlerts.Clear();
        foreach (var alert in snapshot.LowStockAlerts)
        {
            LowStockAlerts.Add(alert);
        }

        ExpiryAlerts.Clear();
        foreach (var alert in snapshot.ExpiryAlerts)
        {
            ExpiryAlerts.Add(alert);
        }
    }

    /// <summary>
    /// Returns journal lines in the half-open window [startUtc, endUtc), joined to their account's
    /// code, name and type, with amounts kept in integer paisa.
    /// </summary>
    private async Task<IReadOnlyList<JournalLineProjection>> LoadLedgerLinesAsync(
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken)
    {
        var rows = await _db.JournalLines.AsNoTracking()
            .Join(_db.LedgerAccounts.AsNoTracking(), line => line.LedgerAccountId, account => account.Id, (line, account) => new { line, account })
            .Where(x => x.line.JournalEntry.EntryDateUtc >= startUtc && x.line.JournalEntry.EntryDateUtc < endUtc)
            .Select(x => new { x.line.JournalEntry.EntryDateUtc, x.line.JournalEntry.VoucherNo, x.line.JournalEntry.Narration, x.account.Code, x.account.Name, x.account.AccountType, x.line.DebitPaisa, x.line.CreditPaisa })
            .ToListAsync(cancellationToken);

        // The rows are mapped to the record after materialization, with a null narration turned
        // into an empty string.
        return rows
            .Select(x => new JournalLineProjection(x.EntryDateUtc, x.VoucherNo, x.Narration ?? string.Empty, x.Code, x.Name, x.AccountType, x.DebitPaisa, x.CreditPaisa))
            .ToList();
    }

    private async Task<decimal> LoadReceivablesAsync(CancellationToken cancellationToken)
    {
        var rows = await _db.JournalLines.AsNoTracking()
            .Join(_db.LedgerAccounts.AsNoTracking(), line => line.LedgerAccountId, account => account.Id, (line, account) => new { line, account })
            .Where(x => x.account.Code == "1100")
            .Select(x => new { x.line.DebitPaisa, x.line.CreditPaisa })
            .ToListAsync(cancellationToken);

        return rows.Sum(x => x.DebitPaisa - x.CreditPaisa) / 100m;
    }

    private async Task LoadRevenueTrendAsync(CancellationToken cancellationToken)
    {
        var startLocal = DateTime.Today.AddDays(-29);
        var endLocal = DateTime.Today.AddDays(1);
        var startUtc = DateTime.SpecifyKind(startLocal, DateTimeKind.Local).ToUniversalTime();
        var endUtc = DateTime.SpecifyKind(endLocal, DateTimeKind.Local).ToUniversalTime();

        var rows = await _db.SalesInvoices.AsNoTracking()
            .Where(x => x.Status == "Posted" && x.InvoiceDateUtc >= startUtc && x.InvoiceDateUtc < endUtc)
            .Select(x => new { x.InvoiceDateUtc, x.NetAmountPaisa })
            .ToListAsync(cancellationToken);

        var byDay = rows
            .GroupBy(x => x.InvoiceDateUtc.ToLocalTime().Date)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.NetAmountPaisa) / 100m);

        var labels = new List<string>();
        var values = new List<decimal>();
        for (var day = startLocal; day < endLocal; day = day.AddDays(1))
        {
            labels.Add(day.ToString("dd MMM"));
            values.Add(byDay.TryGetValue(day.Date, out var value) ? value : 0m);
        }

        RevenueSeries =
        [
            new LineSeries<decimal>
            {
                Name = "Revenue",
                Values = values,
                GeometrySize = 8,
                Fill = null
            }
        ];
        RevenueXAxes =
        [
            new Axis
            {
                Labels = labels,
                LabelsRotation = 15
            }
        ];
        RevenueYAxes =
        [
            new Axis
            {
                Labeler = value => $"BDT {value:N0}"
            }
        ];
    }

    /// <summary>
    /// Nets debits against credits per expense account name, so two accounts with the same name
    /// share one slice. Accounts with a net of zero or less are dropped, because a pie cannot show
    /// them.
    /// </summary>
    private void LoadExpenseBreakdown(IReadOnlyList<JournalLineProjection> monthLines)
    {
        var expenseRows = monthLines
            .Where(x => x.AccountType == "Expense")
            .GroupBy(x => x.AccountName)
            .Select(group => new
            {
                Name = group.Key,
                Amount = group.Sum(x => x.DebitPaisa - x.CreditPaisa) / 100m
            })
            .Where(x => x.Amount > 0)
            .ToList();

        ExpenseSeries = expenseRows
            .Select(x => (ISeries)new PieSeries<decimal>
            {
                Name = x.Name,
                Values = [x.Amount]
            })
            .ToArray();
    }

    /// <summary>
    /// Cost and expense rows are stored as negative amounts, so the Amount column reads as
    /// deductions, and the two subtotal rows carry the true flag. With revenue 1000, cost 600 and
    /// expenses 150, the rows read 1000, -600, 400, -150 and 250.
    /// </summary>
    private void LoadProfitAndLoss(decimal revenue, decimal cogs, decimal operatingExpenses)
    {
        ProfitLossRows.Clear();
        var grossProfit = revenue - cogs;
        var netProfit = grossProfit - operatingExpenses;
        ProfitLossRows.Add(new ProfitLossRowViewModel(_languageService.Translate("Income"), _languageService.Translate("Sales Revenue"), revenue));
        ProfitLossRows.Add(new ProfitLossRowViewModel(_languageService.Translate("Cost of Sales"), _languageService.Translate("Cost of Goods Sold"), -cogs));
        ProfitLossRows.Add(new ProfitLossRowViewModel(_languageService.Translate("Gross Profit"), _languageService.Translate("Gross Profit"), grossProfit, true));
        ProfitLossRows.Add(new ProfitLossRowViewModel(_languageService.Translate("Operating Expenses"), _languageService.Translate("Operating Expenses"), -operatingExpenses));
        ProfitLossRows.Add(new ProfitLossRowViewModel(_languageService.Translate("Net Profit"), _languageService.Translate("Net Profit"), netProfit, true));
    }

    private async Task LoadCashBookAsync(CancellationToken cancellationToken)
    {
        CashBookRows.Clear();
        // The window is a rolling 30 days back from the current UTC time, not 30 whole calendar
        // days.
        var startUtc = DateTime.UtcNow.AddDays(-30);
        var rows = await _db.JournalLines.AsNoTracking()
            .Join(_db.LedgerAccounts.AsNoTracking(), line => line.LedgerAccountId, account => account.Id, (line, account) => new { line, account })
            .Where(x => new[] { "1000", "1010", "1020" }.Contains(x.account.Code) && x.line.JournalEntry.EntryDateUtc >= startUtc)
            .Select(x => new { x.line.JournalEntry.EntryDateUtc, x.line.JournalEntry.VoucherNo, x.line.JournalEntry.Narration, AccountName = x.account.Name, x.line.DebitPaisa, x.line.CreditPaisa })
            .ToListAsync(cancellationToken);

        // The query has no ORDER BY, so the rows are sorted by entry date here before they are
        // added.
        foreach (var row in rows.OrderBy(x => x.EntryDateUtc))
        {
            // A line with a net of zero is labelled Inflow. A line with debit 0 and credit 5000
            // paisa nets to -50.00 and is labelled Outflow.
            var net = (row.DebitPaisa - row.CreditPaisa) / 100m;
            CashBookRows.Add(new CashBookRowViewModel(
                row.EntryDateUtc.ToLocalTime(),
                row.VoucherNo,
                row.Narration,
                row.AccountName,
                row.DebitPaisa / 100m,
                row.CreditPaisa / 100m,
                net < 0 ? _languageService.Translate("Outflow") : _languageService.Translate("Inflow")));
        }
    }

    private async Task LoadInventoryValuationAsync(CancellationToken cancellationToken)
    {
        InventoryValuationRows.Clear();
        // All stock ledger entries are read with no date filter, so each product's quantity and
        // value sum over its whole movement history.
        var rows = await _db.StockLedgerEntries.AsNoTracking()
            .Join(_db.Products.AsNoTracking(), stock => stock.ProductId, product => product.Id, (stock, product) => new
            {
                product.Id,
                product.Sku,
                product.Name,
                stock.QuantityMicroUnits,
                stock.UnitCostPaisa
            })
            .ToListAsync(cancellationToken);

        // Grouping by Id together with Sku and Name gives one row per product, and the rows are
        // listed in name order.
        foreach (var group in rows.GroupBy(x => new { x.Id, x.Sku, x.Name }).OrderBy(x => x.Key.Name))
        {
            var quantityMicro = group.Sum(x => x.QuantityMicroUnits);
            // Products whose net quantity is zero or negative are left out of the table and the
            // total.
            if (quantityMicro <= 0)
            {
                continue;
            }

            var quantity = quantityMicro / 1_000_000m;
            // Quantities are stored in millionths of a unit and costs in paisa. Entries of
            // +2,500,000 and -500,000 micro-units at 12000 paisa give a quantity of 2, a value of
            // (2.5×12000 − 0.5×12000)/100 = 240.00 and an average cost of 120.00.
            var value = group.Sum(x => x.QuantityMicroUnits / 1_000_000m * x.UnitCostPaisa) / 100m;
            var averageCost = quantity <= 0 ? 0m : value / quantity;
            InventoryValuationRows.Add(new InventoryValuationRowViewModel(group.Key.Sku, group.Key.Name, quantity, averageCost, value));
        }

        // The total is the sum of the listed rows and replaces the snapshot's stock value.
        TotalInventoryValuation = InventoryValuationRows.Sum(x => x.Value);
    }

    /// <summary>
    /// Neither export helper catches exceptions or sets IsBusy; a cancelled dialog returns without
    /// touching StatusMessage.
    /// </summary>
    private async Task ExportPdfAsync(ReportExportDocument document)
    {
        var outputPath = ShowSaveFileDialog(document.Title, "pdf", "PDF Files (*.pdf)|*.pdf");
        if (outputPath is null)
        {
            return;
        }

        var result = await _printingService.GenerateReportPdfAsync(document, outputPath);
        StatusMessage = result.Message + " " + result.OutputPath;
    }

    private async Task ExportExcelAsync(ReportExportDocument document)
    {
        var outputPath = ShowSaveFileDialog(document.Title, "xlsx", "Excel Workbook (*.xlsx)|*.xlsx");
        if (outputPath is null)
        {
            return;
        }

        var result = await _excelReportExportService.ExportReportAsync(document, outputPath);
        StatusMessage = result.Message + " " + result.OutputPath;
    }

    /// <summary>
    /// Shows a modal save dialog that opens in the user's Documents folder and asks before
    /// overwriting a file. It returns the chosen path, or null when the user cancels.
    /// </summary>
    private static string? ShowSaveFileDialog(string reportTitle, string extension, string filter)
    {
        // The suggested name is the sanitized title plus a local yyyyMMdd_HHmm timestamp. The
        // extension's leading dot is trimmed, so "pdf" and ".pdf" both give a single dot.
        var fileName = $"{SanitizeFileName(reportTitle)}_{DateTime.Now:yyyyMMdd_HHmm}.{extension.TrimStart('.')}";
        var dialog = new SaveFileDialog
        {
            Title = "Save " + reportTitle,
            Filter = filter,
            DefaultExt = "." + extension.TrimStart('.'),
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = fileName
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Replaces each character the file system rejects with an underscore, then replaces spaces, so
    /// "Profit &amp; Loss" becomes "Profit_&amp;_Loss". The blank check runs before the space
    /// replacement, so a title of only spaces falls back to "report".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(x => invalidChars.Contains(x) ? '_' : x).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "report" : sanitized.Replace(' ', '_');
    }

    /// <summary>
    /// Each report document has one table whose string rows follow its header order, taken from the
    /// collection filled by the last refresh.
    /// </summary>
    private ReportExportDocument BuildProfitLossDocument()
    {
        return new ReportExportDocument(
            _languageService.Translate("Profit & Loss"),
            $"{_languageService.Translate("Month")}: {DateTime.Today:MMMM yyyy}",
            DateTime.Now,
            new[]
            {
                new ReportExportTable(
                    _languageService.Translate("Profit & Loss"),
                    new[] { _languageService.Translate("Section"), _languageService.Translate("Line"), _languageService.Translate("Amount") },
                    ProfitLossRows.Select(row => new[] { row.Section, row.Name, FormatMoney(row.Amount) }).ToList())
            });
    }

    private ReportExportDocument BuildCashBookDocument()
    {
        return new ReportExportDocument(
            _languageService.Translate("Daily Cash Book"),
            _languageService.Translate("Last 30 days"),
            DateTime.Now,
            new[]
            {
                new ReportExportTable(
                    _languageService.Translate("Daily Cash Book"),
                    new[] { _languageService.Translate("Date"), _languageService.Translate("Voucher"), _languageService.Translate("Description"), _languageService.Translate("Account"), _languageService.Translate("Inflow"), _languageService.Translate("Outflow") },
                    CashBookRows.Select(row => new[] { row.Date.ToString("dd-MMM-yyyy"), row.VoucherNo, row.Description, row.Account, FormatMoney(row.Inflow), FormatMoney(row.Outflow) }).ToList())
            });
    }

    private ReportExportDocument BuildInventoryValuationDocument()
    {
        return new ReportExportDocument(
            _languageService.Translate("Inventory Valuation"),
            _languageService.Translate("Current weighted inventory value"),
            DateTime.Now,
            new[]
            {
                new ReportExportTable(
                    _languageService.Translate("Inventory Valuation"),
                    new[] { _languageService.Translate("SKU"), _languageService.Translate("Product"), _languageService.Translate("Quantity"), _languageService.Translate("Average Cost"), _languageService.Translate("Value") },
                    InventoryValuationRows.Select(row => new[] { row.Sku, row.ProductName, row.Quantity.ToString("N3"), FormatMoney(row.AverageCost), FormatMoney(row.Value) }).ToList())
            });
    }

    /// <summary>
    /// Credit-minus-debit for one account code, in currency units: credits of 150000 paisa and
    /// debits of 20000 paisa give 1300.00.
    /// </summary>
    private static decimal CreditBalance(IEnumerable<JournalLineProjection> rows, string code)
    {
        return rows.Where(x => x.AccountCode == code).Sum(x => x.CreditPaisa - x.DebitPaisa) / 100m;
    }

    private static decimal DebitBalance(IEnumerable<JournalLineProjection> rows, string code)
    {
        return rows.Where(x => x.AccountCode == code).Sum(x => x.DebitPaisa - x.CreditPaisa) / 100m;
    }

    private static string FormatMoney(decimal amount)
    {
        // Two decimals with the current culture's group separator, for example 1234.5 as "BDT
        // 1,234.50" in an English culture.
        return $"BDT {amount:N2}";
    }

    /// <summary>
    /// The permission is read on every access, so a change in the user's rights applies from the
    /// next command.
    /// </summary>
    private bool CanViewReports => _currentUserService.HasPermission("reports.view");

    /// <summary>
    /// One journal line flattened with its account's fields, with debit and credit held as integer
    /// paisa until a caller divides by 100.
    /// </summary>
    private sealed record JournalLineProjection(
        DateTime EntryDateUtc,
        string VoucherNo,
        string Narration,
        string AccountCode,
        string AccountName,
        string AccountType,
        long DebitPaisa,
        long CreditPaisa);
}
