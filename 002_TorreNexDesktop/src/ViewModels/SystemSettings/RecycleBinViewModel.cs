/*
 * Lists soft-deleted products and customers and lets a user with the settings.manage permission
 * restore the selected one. RefreshAsync reads both tables, merges the rows into Items and selects
 * the first. RestoreAsync clears the deleted flag on the selected record, saves, invalidates the
 * product catalog when a product was restored, then reloads the list. Both commands check
 * permission first and share IsBusy, StatusMessage and ErrorMessage, and each opens its own
 * short-lived context from the factory.
 */
using System.Collections.ObjectModel;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Application.Sync;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.SystemSettings;

public sealed partial class RecycleBinViewModel : ObservableObject, IWorkspacePage
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IProductCatalogService _productCatalog;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;

    public ObservableCollection<RecycleBinItemViewModel> Items { get; } = new();

    [ObservableProperty]
    private RecycleBinItemViewModel? selectedItem;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private string errorMessage = "";

    public RecycleBinViewModel(
        IDbContextFactory<AppDbContext> dbFactory,
        IProductCatalogService productCatalog,
        ILanguageService languageService,
        ICurrentUserService currentUserService)
    {
        _dbFactory = dbFactory;
        _productCatalog = productCatalog;
        _languageService = languageService;
        _currentUserService = currentUserService;
        // An empty property name tells bindings that every property changed, so Title, Subtitle
        // and Labels are read again. Row labels already in Items were translated at load time and
        // keep the old language until the next refresh.
        _languageService.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(string.Empty);
        };
    }

    public string Title => _languageService.Translate("Recycle Bin");
    public string Subtitle => _languageService.Translate("Restore deleted items");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        // Without permission only the error message is set and nothing is loaded.
        if (!EnsureCanManageRecycleBin()) return;
        await RefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Generates RefreshCommand, whose CanExecute is CanRefresh.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureCanManageRecycleBin()) return;
        ErrorMessage = "";
        StatusMessage = "";
        IsBusy = true;

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // Items is cleared only after the context opens, so if a later query throws, the list
            // stays empty and the exception message is shown.
            Items.Clear();

            // IgnoreQueryFilters stops any global filter on Product from hiding the deleted rows
            // this query asks for. AsNoTracking and the projection fetch only the three columns
            // without tracking.
            var products = await db.Products
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(x => x.IsDeleted)
                .OrderBy(x => x.Name)
                .Select(x => new { x.Id, x.Name, x.Sku })
                .ToListAsync(cancellationToken);
            var productRows = products.Select(x => new RecycleBinItemViewModel(
                RecycleBinItemType.Product,
                _languageService.Translate("Product"),
                x.Id,
                x.Name,
                x.Sku));

            var customers = await db.Customers
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(x => x.IsDeleted)
                .OrderBy(x => x.Name)
                .Select(x => new { x.Id, x.Name, x.Phone })
                .ToListAsync(cancellationToken);
            // A null phone becomes an empty string for the row.
            var customerRows = customers.Select(x => new RecycleBinItemViewModel(
                RecycleBinItemType.Customer,
                _languageService.Translate("Customer"),
                x.Id,
                x.Name,
                x.Phone ?? ""));

            // Sorts the merged rows by ItemType, then Name, so rows are grouped by type rather
            // than keeping the per-table query order.
            foreach (var item in productRows.Concat(customerRows).OrderBy(x => x.ItemType).ThenBy(x => x.Name))
                Items.Add(item);

            // Selecting the first row lets Restore run at once, or gives null when the bin is
            // empty.
            SelectedItem = Items.FirstOrDefault();
            // With 3 rows this shows the translated form of "3 deleted item(s) found."
            StatusMessage = Items.Count == 0
                ? _languageService.Translate("Recycle bin is empty.")
                : string.Format(_languageService.Translate("{0} deleted item(s) found."), Items.Count);
        }
        catch (Exception ex)
        {
            // Any failure is shown as its message, and the finally block still clears IsBusy.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync(CancellationToken cancellationToken)
    {
        // Checks selection and permission at run time, independent of the command's CanExecute
        // state.
        if (SelectedItem is null) return;
        if (!EnsureCanManageRecycleBin()) return;
        ErrorMessage = "";
        StatusMessage = "";
        IsBusy = true;

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            if (SelectedItem.Type == RecycleBinItemType.Product)
            {
                // The entity is tracked, with no AsNoTracking, so the flag changes below are
                // written by SaveChangesAsync. A missing row throws and the message is shown.
                var product = await db.Products.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == SelectedItem.Id, cancellationToken)
                    ?? throw new InvalidOperationException(_languageService.Translate("Product was not found."));
                product.IsDeleted = false;
                // Restored products are also marked active. Restored customers only have IsDeleted
                // cleared.
                product.IsActive = true;
            }
            else if (SelectedItem.Type == RecycleBinItemType.Customer)
            {
                var customer = await db.Customers.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == SelectedItem.Id, cancellationToken)
                    ?? throw new InvalidOperationException(_languageService.Translate("Customer was not found."));
                customer.IsDeleted = false;
            }

            await db.SaveChangesAsync(cancellationToken);
            // Restored products need the catalog cache refreshed to appear again. This runs after
            // SaveChanges, so a catalog load during the save cannot cache the pre-restore rows.
            if (SelectedItem.Type == RecycleBinItemType.Product) _productCatalog.Invalidate();
            StatusMessage = string.Format(_languageService.Translate("{0} restored."), SelectedItem.ItemType);
            // RefreshAsync clears StatusMessage, so the restored message is replaced by the
            // item-count message. Its finally block also sets IsBusy to false before this method's
            // finally does.
            await RefreshAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRefresh() => !IsBusy && CanManageRecycleBin;
    private bool CanRestore() => !IsBusy && CanManageRecycleBin && SelectedItem is not null;
    /// <summary>
    /// Both commands and the entry guard depend on this single permission key.
    /// </summary>
    private bool CanManageRecycleBin => _currentUserService.HasPermission("settings.manage");

    /// <summary>
    /// Returns false and sets the translated permission error, so callers only need to return.
    /// </summary>
    private bool EnsureCanManageRecycleBin()
    {
        if (CanManageRecycleBin) return true;
        ErrorMessage = _languageService.Translate("You do not have permission to restore deleted records.");
        return false;
    }

    partial void OnSelectedItemChanged(RecycleBinItemViewModel? value)
    {
        // The generated command re-evaluates CanRestore only when notified, so selection changes
        // must trigger it.
        RestoreCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Disables both commands while an operation runs and enables them again when it ends.
        RefreshCommand.NotifyCanExecuteChanged();
        RestoreCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// HasStatus and HasError are computed properties, so their change is raised here whenever the
    /// message they read changes.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
}
