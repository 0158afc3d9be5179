/*
 * Builds an expiry watch list of product batches for a workspace page. After a permission check
 * and a feature check, it sums stock ledger quantities per batch, loads batches whose expiry falls
 * on or before the end of the watch window, and turns each one into a row with days left,
 * remaining quantity and a translated severity. Summary counts and a status message are then
 * derived from those rows. `IsBusy` keeps refreshes from overlapping, and a language change
 * re-translates both the page text and the existing rows.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed partial class ExpiryTrackingViewModel : ObservableObject, IWorkspacePage
{
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Ledger quantities are stored as whole millionths of a unit, so 2,500,000 becomes 2.5 on
    /// screen.
    /// </summary>
    private const int MicroUnit = 1_000_000;

    public ObservableCollection<ExpiryBatchRowViewModel> Batches { get; } = [];

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private int expiredCount;

    [ObservableProperty]
    private int expiresInSevenDaysCount;

    [ObservableProperty]
    private int expiresInThirtyDaysCount;

    /// <summary>
    /// Days ahead of today to look for expiring batches; the refresh never uses fewer than 7.
    /// </summary>
    [ObservableProperty]
    private int watchWindowDays = 60;

    public ExpiryTrackingViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        ILanguageService languageService,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _featureGate = featureGate;
        _languageService = languageService;
        _currentUserService = currentUserService;
        // An empty property name tells bindings that every property changed, so all translated
        // text is read again. Rows hold their severity already translated, so they are rebuilt.
        _languageService.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(string.Empty);
            for (var i = 0; i < Batches.Count; i++)
                Batches[i] = Batches[i] with { Severity = _languageService.Translate(BuildSeverityKey(Batches[i].DaysToExpiry)) };
        };
    }

    public string Title => _languageService.Translate("Expiry Watch");

    public string Subtitle => _languageService.Translate("Near-expiry and expired batch monitoring");

    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!CanViewInventory)
        {
            StatusMessage = _languageService.Translate("You do not have permission to view inventory.");
            return;
        }

        await RefreshAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // A refresh that is already running causes a second request to be ignored rather than
        // queued.
        if (IsBusy)
        {
            return;
        }

        // The command can be invoked without `InitializeAsync`, so the permission check is
        // repeated here.
        if (!CanViewInventory)
        {
            StatusMessage = _languageService.Translate("You do not have permission to view inventory.");
            return;
        }

        IsBusy = true;
        StatusMessage = "";

        try
        {
            var enabled = await _featureGate.IsEnabledAsync(FeatureKey.ExpiryDateTracking, cancellationToken);
            // When the feature is off, rows and counts are cleared so nothing from an earlier load
            // stays visible.
            if (!enabled)
            {
                Batches.Clear();
                ExpiredCount = 0;
                ExpiresInSevenDaysCount = 0;
                ExpiresInThirtyDaysCount = 0;
                StatusMessage = _languageService.Translate("Expiry tracking is disabled for this business profile.");
                return;
            }

            var today = DateOnly.FromDateTime(DateTime.Today);
            // With a window of 3 the end date is today plus 7; with 60 it is today plus 60. There
            // is no lower bound, so expired batches of any age are included.
            var endDate = today.AddDays(Math.Max(7, WatchWindowDays));

            // Ledger entries are summed per batch in the database for every batch, not only those
            // in the window; the result is looked up per row below.
            var remainingByBatch = await _db.StockLedgerEntries.AsNoTracking()
                .Where(x => x.ProductBatchId != null)
                .GroupBy(x => x.ProductBatchId!.Value)
                .Select(group => new
                {
                    ProductBatchId = group.Key,
                    QuantityMicroUnits = group.Sum(x => x.QuantityMicroUnits),
                })
                .ToDictionaryAsync(x => x.ProductBatchId, x => x.QuantityMicroUnits, cancellationToken);

            // Rows come out earliest expiry first, and only the fields the grid needs are
            // projected.
            var batches = await _db.ProductBatches.AsNoTracking()
                .Include(x => x.Product)
                .Where(x => x.ExpiryDate != null && x.ExpiryDate <= endDate)
                .OrderBy(x => x.ExpiryDate)
                .Select(x => new
                {
                    x.Id,
                    x.BatchNo,
                    x.ExpiryDate,
                    Sku = x.Product!.Sku,
                    ProductName = x.Product!.Name,
                })
                .ToListAsync(cancellationToken);

            // Old rows are cleared only after both queries succeed, so a failed query leaves the
            // previous rows in place.
            Batches.Clear();

            foreach (var batch in batches)
            {
                var expiryDate = batch.ExpiryDate!.Value;
                // A batch expiring yesterday gives -1, today gives 0, and one expiring in five
                // days gives 5.
                var daysToExpiry = expiryDate.DayNumber - today.DayNumber;
                // A batch with no ledger entries shows a remaining quantity of 0, and batches with
                // zero stock are still listed.
                var remainingUnits = remainingByBatch.TryGetValue(batch.Id, out var quantity) ? quantity : 0L;
                var remainingQuantity = (decimal)remainingUnits / MicroUnit;
                var severity = BuildSeverityKey(daysToExpiry);

                Batches.Add(new ExpiryBatchRowViewModel(
                    batch.Id,
                    batch.Sku,
                    batch.ProductName,
                    batch.BatchNo,
                    expiryDate,
                    daysToExpiry,
                    remainingQuantity,
                    _languageService.Translate(severity)));
            }

            // The 30-day count includes the 7-day batches: rows at 3 and 20 days give a seven-day
            // count of 1 and a thirty-day count of 2.
            ExpiredCount = Batches.Count(x => x.DaysToExpiry < 0);
            ExpiresInSevenDaysCount = Batches.Count(x => x.DaysToExpiry is >= 0 and <= 7);
            ExpiresInThirtyDaysCount = Batches.Count(x => x.DaysToExpiry is >= 0 and <= 30);
            StatusMessage = Batches.Count == 0
                ? _languageService.Translate("No expiry risks found in the selected watch window.")
                : string.Format(_languageService.Translate("{0} expiry-sensitive batches loaded."), Batches.Count);
        }
        catch (Exception ex)
        {
            // Any failure in the feature check or the queries shows its message as the status.
            StatusMessage = ex.Message;
        }
        finally
        {
            // Runs on the early return for a disabled feature and after errors, so the next
            // refresh is not blocked.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns an untranslated key. Below 0 gives Expired, 0 to 7 gives Critical, 8 to 30 gives
    /// Warning, and anything later gives Watch, so 30 is Warning and 31 is Watch.
    /// </summary>
    private static string BuildSeverityKey(int daysToExpiry)
    {
        if (daysToExpiry < 0)
        {
            return "Expired";
        }

        if (daysToExpiry <= 7)
        {
            return "Critical";
        }

        if (daysToExpiry <= 30)
        {
            return "Warning";
        }

        return "Watch";
    }

    /// <summary>
    /// Read on each call, so a permission change takes effect on the next refresh.
    /// </summary>
    private bool CanViewInventory => _currentUserService.HasPermission("inventory.view");
}
