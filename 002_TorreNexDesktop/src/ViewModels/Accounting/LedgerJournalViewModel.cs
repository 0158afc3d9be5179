/*
 * Shows a ledger journal for a date window and can export it to PDF. InitializeAsync checks the
 * user's permission and the accounting feature flag, ensures system accounts exist, and then calls
 * RefreshAsync. RefreshAsync joins journal entries to their lines, filters them by date and
 * optional search text, groups them, and sums debit and credit per group into JournalEntries.
 * ExportToPdfAsync reads those loaded rows. Both commands share IsBusy and StatusMessage for
 * progress and results.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Accounting;
using TorreNex.Application.Localization;
using TorreNex.Domain.Configuration;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Accounting;

public sealed partial class LedgerJournalViewModel : ObservableObject, IWorkspacePage
{
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly IAccountingService _accountingService;
    private readonly ILanguageService _languageService;
    private readonly TorreNex.Application.Printing.IPrintingService _printingService;
    private readonly ICurrentUserService _currentUserService;

    [ObservableProperty]
    private bool isBusy;

    public ObservableCollection<JournalEntryRowViewModel> JournalEntries { get; } = [];

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private DateTime fromDate = DateTime.Today.AddDays(-30);

    [ObservableProperty]
    private DateTime toDate = DateTime.Today;

    [ObservableProperty]
    private string searchText = string.Empty;

    public LedgerJournalViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        IAccountingService accountingService,
        ILanguageService languageService,
        TorreNex.Application.Printing.IPrintingService printingService,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _featureGate = featureGate;
        _accountingService = accountingService;
        _languageService = languageService;
        _printingService = printingService;
        _currentUserService = currentUserService;
        // Raising PropertyChanged with an empty name tells bindings that every property changed,
        // so Title, Subtitle and Labels are read again in the new language.
        _languageService.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    public string Title => _languageService.Translate("Accounting");
    public string Subtitle => _languageService.Translate("Accounting subtitle");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();
    /// <summary>
    /// The generated StatusMessage setter does not notify for this derived property, so
    /// OnStatusMessageChanged at the end of the class raises it.
    /// </summary>
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        // The permission check comes before any database or feature-gate call, so a user without
        // permission gets only the message and nothing is loaded.
        if (!CanViewAccounting)
        {
            StatusMessage = _languageService.Translate("You do not have permission to view accounting ledgers.");
            return;
        }

        var featureStates = await _featureGate.GetSnapshotAsync(cancellationToken);
        // A feature key that is missing from the snapshot counts as disabled, the same as an
        // explicit false.
        if (!featureStates.TryGetValue(FeatureKey.Accounting, out var ok) || !ok)
        {
            StatusMessage = _languageService.Translate("Accounting is disabled for this installation.");
            return;
        }

        // System accounts are ensured before the first refresh. RefreshAsync is also exposed as
        // RefreshCommand.
        await _accountingService.EnsureSystemAccountsAsync(cancellationToken);
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // The permission is checked again because the refresh command can run on its own, outside
        // InitializeAsync.
        if (!CanViewAccounting)
        {
            StatusMessage = _languageService.Translate("You do not have permission to view accounting ledgers.");
            return;
        }

        IsBusy = true;
        StatusMessage = string.Empty;

        try
        {
            // The rows are cleared before the query runs, so if it fails the list stays empty
            // rather than showing stale rows.
            JournalEntries.Clear();

            var fromUtc = FromDate.ToUniversalTime();
            // The upper bound is exclusive and one day past ToDate, so all of ToDate is included.
            // For example, FromDate 1 Mar and ToDate 10 Mar covers from 1 Mar 00:00 local up to,
            // but not including, 11 Mar 00:00 local, with both bounds converted to UTC.
            var toUtc = ToDate.AddDays(1).ToUniversalTime();
            var query =
                from entry in _db.JournalEntries.AsNoTracking()
                join line in _db.JournalLines.AsNoTracking() on entry.Id equals line.JournalEntryId
                where entry.EntryDateUtc >= fromUtc && entry.EntryDateUtc < toUtc
                select new { entry, line };

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The % on each side makes LIKE match the search text anywhere in the voucher
                // number or the narration.
                var pattern = $"%{SearchText}%";
                query = query.Where(x =>
                    EF.Functions.Like(x.entry.VoucherNo, pattern) ||
                    EF.Functions.Like(x.entry.Narration, pattern));
            }

            // Rows are grouped by date, voucher, source type and narration, not by entry Id.
            // Entries that share all four values merge into one row whose line amounts are summed.
            // Ordering comes before Take, so the newest 500 groups are kept.
            var journals = await query
                .GroupBy(x => new
                {
                    x.entry.EntryDateUtc,
                    x.entry.VoucherNo,
                    x.entry.SourceDocumentType,
                    x.entry.Narration
                })
                .OrderByDescending(x => x.Key.EntryDateUtc)
                .Select(journal => new
                {
                    journal.Key.EntryDateUtc,
                    journal.Key.VoucherNo,
                    journal.Key.SourceDocumentType,
                    Narration = journal.Key.Narration ?? "",
                    DebitPaisa = journal.Sum(x => x.line.DebitPaisa),
                    CreditPaisa = journal.Sum(x => x.line.CreditPaisa)
                })
                .Take(500)
                .ToListAsync();

            foreach (var item in journals)
            {
                // Amounts are held in paisa and divided by 100 for display, so 12345 becomes
                // 123.45. A row counts as balanced only when the summed debit equals the summed
                // credit exactly.
                JournalEntries.Add(new JournalEntryRowViewModel(
                    item.EntryDateUtc.ToLocalTime(),
                    item.VoucherNo,
                    item.SourceDocumentType,
                    item.Narration,
                    (decimal)item.DebitPaisa / 100m,
                    (decimal)item.CreditPaisa / 100m,
                    item.DebitPaisa == item.CreditPaisa));
            }

            StatusMessage = _languageService.Translate("Ledger refreshed.");
        }
        catch (Exception exception)
        {
            // The exception text is shown as it is. The finally block clears IsBusy on success and
            // on failure.
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanViewAccounting => _currentUserService.HasPermission("accounting.view");

    [RelayCommand]
    private async Task ExportToPdfAsync()
    {
        if (!CanViewAccounting)
        {
            StatusMessage = _languageService.Translate("You do not have permission to view accounting ledgers.");
            return;
        }

        // With no loaded rows the export returns quietly and leaves the status message unchanged.
        if (JournalEntries.Count == 0) return;

        IsBusy = true;
        try
        {
            // Table rows are built from JournalEntries as loaded, with dates and amounts formatted
            // using the current culture.
            var document = new TorreNex.Application.Reports.ReportExportDocument(
                _languageService.Translate("Ledger Journal"),
                $"{FromDate:dd-MMM} {_languageService.Translate("To").ToLower()} {ToDate:dd-MMM}",
                DateTime.Now,
                [
                    new TorreNex.Application.Reports.ReportExportTable(
                        _languageService.Translate("Transactions"),
                        [
                            _languageService.Translate("Date"), _languageService.Translate("Voucher"), _languageService.Translate("Narration"), _languageService.Translate("Debit"), _languageService.Translate("Credit")
                        ],
                        JournalEntries.Select(x => (IReadOnlyList<string>)
                        [
                            x.Date.ToString("dd-MMM-yyyy"), x.VoucherNo, x.Narration, x.Debit.ToString("N2"), x.Credit.ToString("N2")
                        ]).ToList())
                ]);

            var result = await _printingService.GenerateReportPdfAsync(document);
            // The translated template needs a {0} placeholder for the output path returned by the
            // printing service.
            StatusMessage = string.Format(_languageService.Translate("PDF exported to {0}"), result.OutputPath);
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

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));
}
