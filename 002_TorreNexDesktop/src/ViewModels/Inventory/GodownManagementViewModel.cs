/*
 * Lists godowns (warehouses) with their rack counts, filters them by search text, edits the
 * selected godown and manages its rack locations. InitializeAsync checks view permission and calls
 * RefreshAsync, which loads every godown into AllGodowns; FilterGodowns then copies the matching
 * rows into Godowns. Selecting a godown copies its fields into the editor properties and starts a
 * rack load. Each edit command checks its permission, writes through a fresh EF Core context and
 * then reloads through RefreshAsync or LoadRacksAsync. Results and errors are shown through
 * StatusMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Desktop.Services;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed partial class GodownManagementViewModel : ObservableObject, IWorkspacePage
{
    /// <summary>
    /// Every operation creates its own short-lived context from this factory and disposes it when
    /// it ends, so no tracked entities carry over between commands.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Holds every godown from the last refresh. Godowns below is only the filtered subset that
    /// FilterGodowns rebuilds from it.
    /// </summary>
    public ObservableCollection<GodownRowViewModel> AllGodowns { get; } = [];
    public ObservableCollection<GodownRowViewModel> Godowns { get; } = [];
    public ObservableCollection<RackLocationRowViewModel> RackLocations { get; } = [];

    [ObservableProperty]
    private GodownRowViewModel? selectedGodown;

    [ObservableProperty]
    private string searchText = "";

    [ObservableProperty]
    private string godownName = "";

    [ObservableProperty]
    private string godownAddress = "";

    [ObservableProperty]
    private string managerName = "";

    [ObservableProperty]
    private string rackCode = "";

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private bool isBusy;

    public GodownManagementViewModel(IDbContextFactory<AppDbContext> dbFactory, ILanguageService languageService, ICurrentUserService currentUserService)
    {
        _dbFactory = dbFactory;
        _languageService = languageService;
        _currentUserService = currentUserService;
        // An empty property name signals that all properties changed, so every translated label
        // and Labels are read again in the new language.
        _languageService.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    public string Title => _languageService.Translate("Godowns");
    public string Subtitle => _languageService.Translate("Warehouses, racks and stock locations");
    public string RefreshLabel => _languageService.Translate("Refresh");
    public string GodownDetailsLabel => _languageService.Translate("Godown details");
    public string NewLabel => _languageService.Translate("New");
    public string SaveLabel => _languageService.Translate("Save");
    public string MarkInactiveLabel => _languageService.Translate("Mark inactive");
    public string RackLocationsLabel => _languageService.Translate("Rack Locations");
    public string GodownNameHint => _languageService.Translate("Godown name");
    public string ManagerHint => _languageService.Translate("Manager / responsible person");
    public string AddressLabel => _languageService.Translate("Address");
    public string ActiveLabel => _languageService.Translate("Active");
    public string InactiveLabel => _languageService.Translate("Inactive");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();

    private void FilterGodowns()
    {
        // A blank or whitespace-only query shows every row. Otherwise the match ignores case, so "
        // ram " becomes "ram" and matches a godown named "Ram Nagar" or one whose manager is
        // "Ramesh".
        var query = SearchText.Trim();
        Godowns.Clear();
        var items = string.IsNullOrWhiteSpace(query)
            ? AllGodowns
            : AllGodowns.Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || x.ManagerName.Contains(query, StringComparison.OrdinalIgnoreCase));
        foreach (var item in items)
        {
            Godowns.Add(item);
        }
    }

    partial void OnSearchTextChanged(string value) => FilterGodowns();

    partial void OnSelectedGodownChanged(GodownRowViewModel? value)
    {
        // A null selection, for example after NewGodown, resets the editor fields to empty
        // strings.
        GodownName = value?.Name ?? "";
        GodownAddress = value?.Address ?? "";
        ManagerName = value?.ManagerName ?? "";
        // AddRack and DeactivateGodown are enabled through HasSelectedGodown. Without these
        // notifications their buttons would keep the enabled state from the previous selection.
        AddRackCommand.NotifyCanExecuteChanged();
        DeactivateGodownCommand.NotifyCanExecuteChanged();
        // Not awaited. LoadRacksAsync catches its own exceptions and copes with a load that is
        // still running from the previous selection.
        _ = LoadRacksAsync();
    }

    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!EnsurePermission("inventory.godowns.view", "You do not have permission to view godowns."))
        {
            return;
        }
        await RefreshAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // If a refresh is already running, the call returns at once. That includes the reload that
        // follows a save or deactivation, which is skipped if it starts during a refresh.
        if (IsBusy || !EnsurePermission("inventory.godowns.view", "You do not have permission to view godowns.")) return;
        IsBusy = true;
        StatusMessage = "";
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // Counts racks per godown in a single grouped query. Godowns with no racks have no key
            // here and get 0 when their rows are built.
            var racks = await db.RackLocations
                .AsNoTracking()
                .GroupBy(x => x.GodownId)
                .Select(x => new { GodownId = x.Key, Count = x.Count() })
                .ToDictionaryAsync(x => x.GodownId, x => x.Count, cancellationToken);
            // Sorting by IsActive descending puts active godowns first, and each group is ordered
            // by name.
            var godowns = await db.Godowns
                .AsNoTracking()
                .OrderByDescending(x => x.IsActive)
                .ThenBy(x => x.Name)
                .Select(x => new { x.Id, x.Name, x.Address, x.ManagerName, x.IsActive })
                .ToListAsync(cancellationToken);

            // Builds new row objects from the database values. Null address and manager become
            // empty strings, so the filter can call Contains on them safely.
            AllGodowns.Clear();
            foreach (var row in godowns)
            {
                AllGodowns.Add(new GodownRowViewModel(row.Id, row.Name, row.Address ?? "", row.ManagerName ?? "", row.IsActive, racks.TryGetValue(row.Id, out var count) ? count : 0));
            }
            FilterGodowns();
            // Picks the first visible godown only when nothing is selected. An existing selection
            // is kept, and an empty list leaves it null.
            SelectedGodown ??= Godowns.FirstOrDefault();
            await LoadRacksAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure while loading is shown as the exception text. The finally block still
            // clears IsBusy, so later refreshes can run.
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveGodownAsync(CancellationToken cancellationToken)
    {
        if (!EnsurePermission("inventory.edit", "You do not have permission to edit inventory items.")) return;
        var name = GodownName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = _languageService.Translate("Godown name is required.");
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Looks the record up by the selected Id first and then by exact name. With nothing
        // selected, saving a name that already exists, such as "Main", updates that record instead
        // of adding a second one.
        var item = SelectedGodown is null
            ? null
            : await db.Godowns.FirstOrDefaultAsync(x => x.Id == SelectedGodown.Id, cancellationToken);
        item ??= await db.Godowns.FirstOrDefaultAsync(x => x.Name == name, cancellationToken);
        if (item is null)
        {
            // A blank address or manager is stored as null, and a new godown always starts active.
            db.Godowns.Add(new Godown
            {
                Name = name,
                Address = string.IsNullOrWhiteSpace(GodownAddress) ? null : GodownAddress.Trim(),
                ManagerName = string.IsNullOrWhiteSpace(ManagerName) ? null : ManagerName.Trim(),
                IsActive = true
            });
        }
        else
        {
            item.Name = name;
            item.Address = string.IsNullOrWhiteSpace(GodownAddress) ? null : GodownAddress.Trim();
            item.ManagerName = string.IsNullOrWhiteSpace(ManagerName) ? null : ManagerName.Trim();
            // Any save also reactivates the godown and clears IsDeleted, so saving a deactivated
            // godown brings it back.
            item.IsActive = true;
            item.IsDeleted = false;
        }

        await db.SaveChangesAsync(cancellationToken);
        StatusMessage = _languageService.Translate("Godown saved.");
        // Reloads the list so the new or changed row and its position in the sort order show up.
        await RefreshAsync(cancellationToken);
    }

    [RelayCommand]
    private void NewGodown()
    {
        if (!EnsurePermission("inventory.edit", "You do not have permission to edit inventory items.")) return;
        // Clearing the selection already clears the editor fields and racks through
        // OnSelectedGodownChanged. The explicit resets also empty RackCode, which that handler
        // does not touch.
        SelectedGodown = null;
        GodownName = "";
        GodownAddress = "";
        ManagerName = "";
        RackCode = "";
        RackLocations.Clear();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedGodown))]
    private async Task AddRackAsync(CancellationToken cancellationToken)
    {
        if (SelectedGodown is null) return;
        if (!EnsurePermission("inventory.edit", "You do not have permission to edit inventory items.")) return;
        var code = RackCode.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            StatusMessage = _languageService.Translate("Rack code is required.");
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Codes are compared after trimming and only within the selected godown. An existing code
        // is not added again, yet the field is still cleared and "Rack saved." is still shown.
        var exists = await db.RackLocations.AnyAsync(x => x.GodownId == SelectedGodown.Id && x.Code == code, cancellationToken);
        if (!exists)
        {
            db.RackLocations.Add(new RackLocation { GodownId = SelectedGodown.Id, Code = code });
            await db.SaveChangesAsync(cancellationToken);
        }
        RackCode = "";
        StatusMessage = _languageService.Translate("Rack saved.");
        await LoadRacksAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task RemoveRackAsync(RackLocationRowViewModel? rack)
    {
        // The rack row arrives as the command parameter, and a null parameter does nothing.
        if (rack is null) return;
        if (!EnsurePermission("inventory.edit", "You do not have permission to edit inventory items.")) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // A rack that is already gone from the database is skipped without any message, and the
        // list is not reloaded.
        var item = await db.RackLocations.FirstOrDefaultAsync(x => x.Id == rack.Id);
        if (item is not null)
        {
            db.RackLocations.Remove(item);
            await db.SaveChangesAsync();
            StatusMessage = _languageService.Translate("Rack removed.");
            await LoadRacksAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedGodown))]
    private async Task DeactivateGodownAsync(CancellationToken cancellationToken)
    {
        if (SelectedGodown is null) return;
        if (!EnsurePermission("inventory.edit", "You do not have permission to edit inventory items.")) return;
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var item = await db.Godowns.FirstOrDefaultAsync(x => x.Id == SelectedGodown.Id, cancellationToken);
        if (item is not null)
        {
            // Only the IsActive flag changes. The godown keeps its racks, and after the refresh it
            // sorts below the active godowns.
            item.IsActive = false;
            await db.SaveChangesAsync(cancellationToken);
            StatusMessage = _languageService.Translate("Godown marked inactive.");
            await RefreshAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Catches its own exceptions into StatusMessage, so none escape from the discard in
    /// OnSelectedGodownChanged. Loads overlap (a first refresh starts two), so each clears the list
    /// just before it fills it, and one that ends after the selection moved on adds nothing.
    /// </summary>
    private async Task LoadRacksAsync(CancellationToken cancellationToken = default)
    {
        RackLocations.Clear();
        if (SelectedGodown is null) return;
        // The Id is captured before any await, so the query and the later check use the godown
        // that was selected when this load started.
        var godownId = SelectedGodown.Id;
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            var racks = await db.RackLocations
                .AsNoTracking()
                .Where(x => x.GodownId == godownId)
                .OrderBy(x => x.Code)
                .Select(x => new RackLocationRowViewModel(x.Id, x.Code))
                .ToListAsync(cancellationToken);
            if (SelectedGodown?.Id != godownId) return;
            RackLocations.Clear();
            foreach (var row in racks)
            {
                RackLocations.Add(row);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// The CanExecute check for AddRack and DeactivateGodown. The commands repeat the null check
    /// themselves because they can also be called directly.
    /// </summary>
    private bool HasSelectedGodown() => SelectedGodown is not null;

    /// <summary>
    /// permissionKey is checked against the current user, and messageKey is used as a translation
    /// key. On denial the translated message is shown and false is returned, so the caller stops.
    /// </summary>
    private bool EnsurePermission(string permissionKey, string messageKey)
    {
        if (_currentUserService.HasPermission(permissionKey))
        {
            return true;
        }

        StatusMessage = _languageService.Translate(messageKey);
        return false;
    }
}
