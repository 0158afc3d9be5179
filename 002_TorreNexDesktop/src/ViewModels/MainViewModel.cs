/*
 * Builds and runs the desktop shell: the sidebar items, switching between workspace pages, quick
 * search, theme and sidebar toggles, updates, backups and sign-out. InitializeAsync reads a
 * feature-flag snapshot and builds the navigation list, with visibility decided per key by
 * WorkspaceAccessPolicy. It then opens the first visible item. Each navigation path ends in
 * NavigateToItemAsync: sidebar commands, quick-search results and requests raised through the
 * workspace navigation service. NavigateToItemAsync resolves the page from the service provider
 * and hands it any parameter. When the language changes, the navigation items, the shell page and
 * every translated label on this model are refreshed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Application.Sync;
using TorreNex.Domain.Configuration;
using TorreNex.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using TorreNex.Desktop.Localization;
using TorreNex.Desktop.Services;
using TorreNex.Desktop.ViewModels.Accounting;
using TorreNex.Desktop.ViewModels.Admin;
using TorreNex.Desktop.ViewModels.Customers;
using TorreNex.Desktop.ViewModels.Inventory;
using TorreNex.Desktop.ViewModels.Sales;
using TorreNex.Desktop.ViewModels.Search;
using TorreNex.Desktop.ViewModels.SystemSettings;
using TorreNex.Desktop.ViewModels.Legal;
using TorreNex.Desktop.Security;
using Microsoft.Win32;

namespace TorreNex.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly AppDbContext _db;
    private readonly IFeatureGate _featureGate;
    private readonly IThemeService _themeService;
    private readonly IWorkspaceNavigationService _workspaceNavigationService;
    private readonly IServiceProvider _serviceProvider;
    private readonly IUpdateService _updateService;
    private readonly IProductCatalogService _productCatalog;
    private readonly ILanguageService _languageService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAppWindowService _windowService;
    private readonly IDatabaseBackupService _backupService;
    /// <summary>
    /// Guards InitializeAsync; it is set only after the first navigation finishes, so a call that
    /// throws earlier leaves it false and a later call runs the whole setup again.
    /// </summary>
    private bool _initialized;

    public MainViewModel(
        AppDbContext db,
        IFeatureGate featureGate,
        IThemeService themeService,
        IWorkspaceNavigationService workspaceNavigationService,
        IServiceProvider serviceProvider,
        IUpdateService updateService,
        IProductCatalogService productCatalog,
        ILanguageService languageService,
        ICurrentUserService currentUserService,
        IAppWindowService windowService,
        IDatabaseBackupService backupService)
    {
        _db = db;
        _featureGate = featureGate;
        _themeService = themeService;
        _workspaceNavigationService = workspaceNavigationService;
        _serviceProvider = serviceProvider;
        _updateService = updateService;
        _productCatalog = productCatalog;
        _languageService = languageService;
        _currentUserService = currentUserService;
        _windowService = windowService;
        _backupService = backupService;
        // Seeds the toggle from the theme service's current state, so the first ToggleTheme flips
        // the theme that is actually shown.
        IsDarkMode = _themeService.IsDarkMode;
        // Lets other workspaces ask the shell to switch pages; requests arrive through
        // HandleWorkspaceNavigationRequested with a key and an optional parameter.
        _workspaceNavigationService.NavigationRequested += HandleWorkspaceNavigationRequested;
        // The update service only raises this flag; nothing here clears it, so the restart option
        // stays offered once an update is ready.
        _updateService.UpdateReady += (_, _) => IsUpdateReady = true;
        _languageService.LanguageChanged += OnLanguageChanged;
    }

    public ObservableCollection<NavigationItemViewModel> NavigationItems { get; } = [];
    public ObservableCollection<QuickSearchResultViewModel> QuickSearchResults { get; } = [];

    /// <summary>
    /// Each queued message shows for four seconds; permission, backup, search-navigation and
    /// page-load messages all share this one queue.
    /// </summary>
    public SnackbarMessageQueue Notifications { get; } = new(TimeSpan.FromSeconds(4));

    [ObservableProperty]
    private bool isSidebarExpanded = true;
    
    [ObservableProperty]
    private bool isDarkMode;

    [ObservableProperty]
    private bool isUpdateReady;

    [ObservableProperty]
    private object currentPage = new ShellPageViewModel("Dashboard", "Operational overview", "dashboard");

    [ObservableProperty]
    private bool isQuickSearchOpen;

    [ObservableProperty]
    private string quickSearchText = string.Empty;

    [ObservableProperty]
    private QuickSearchResultViewModel? selectedQuickSearchResult;

    [ObservableProperty]
    private bool isQuickSearchBusy;

    [ObservableProperty]
    private bool isBusy;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // A second call after a completed initialization returns at once, so the navigation list
        // is not rebuilt and the current page is kept.
        if (_initialized)
        {
            return;
        }
        
        var flags = await _featureGate.GetSnapshotAsync(cancellationToken);
        BuildNavigation(flags);

        // Items the user may not open stay in the list with IsVisible false, so the landing page
        // is the first permitted item in BuildNavigation order, usually the dashboard.
        var firstItem = NavigationItems.FirstOrDefault(x => x.IsVisible);
        if (firstItem is not null)
        {
            await NavigateToItemAsync(firstItem, null, cancellationToken);
        }

        _initialized = true;
    }

    /// <summary>
    /// Falls back to "Guest" when no signed-in user name is available.
    /// </summary>
    public string CurrentUserDisplayName => _currentUserService.DisplayName ?? "Guest";

    [RelayCommand]
    private void Logout()
    {
        _windowService.Logout();
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        await _updateService.CheckForUpdatesManuallyAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task ApplyUpdateAndRestartAsync(CancellationToken cancellationToken)
    {
        await _updateService.ApplyDownloadedUpdateAndRestartAsync(cancellationToken);
    }

    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarExpanded = !IsSidebarExpanded;
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        IsDarkMode = !IsDarkMode;
        _themeService.ApplyBaseTheme(IsDarkMode);
    }

    [RelayCommand]
    private async Task CreateDesktopBackupAsync(CancellationToken cancellationToken)
    {
        // The permission check runs before the file dialog, so a user without "settings.manage" is
        // never asked for a location.
        if (!_currentUserService.HasPermission("settings.manage"))
        {
            Notifications.Enqueue(Tr.Get("You do not have permission to manage database backups."));
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = Tr.Get("Save Backup File"),
            Filter = "Backup Files (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = $"TORRENEX_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.zip"
        };

        // ShowDialog returns a nullable bool; anything other than true, whether cancel or null,
        // ends the command without touching IsBusy.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await _backupService.CreateBackupAsync(dialog.FileName, cancellationToken);
            Notifications.Enqueue($"{Tr.Get("Backup saved")}: {dialog.FileName}");
        }
        catch (Exception ex)
        {
            Notifications.Enqueue($"{Tr.Get("Backup failed")}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// These labels are computed on each read, so the property-changed notification sent in
    /// OnLanguageChanged is enough for bindings to pick up the new language.
    /// </summary>
    public string RestartToUpdateLabel => Tr.Get("Restart to Update");
    public string CheckForUpdatesLabel => Tr.Get("Check for Update");
    public string DataBackupLabel => Tr.Get("Data Backup");
    public string DataBackupToolTip => Tr.Get("Choose backup location");
    public string AdminLabel => Tr.Get("Admin");
    public string LogoutLabel => Tr.Get("Logout");
    public string ProfileToolTip => Tr.Get("View Profile");
    public string SettingsToolTip => Tr.Get("Settings");
    public string ThemeLabel => Tr.Get("Theme");
    public string ThemeToolTip => Tr.Get("Light or dark theme");
    public string ToggleNavigationToolTip => Tr.Get("Toggle navigation");
    public string QuickSearchLabel => Tr.Get("Quick Search");
    public string QuickSearchSubtitle => Tr.Get("Products and customers");
    public string QuickSearchHint => Tr.Get("Search SKU, product, barcode, customer, phone");

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        foreach (var item in NavigationItems)
        {
            item.RefreshTranslation();
        }

        if (CurrentPage is ShellPageViewModel shell)
        {
            shell.RefreshTranslations();
        }

        // An empty property name tells WPF bindings that every property changed, which refreshes
        // all the translated labels at once.
        OnPropertyChanged(string.Empty);
        // Raised separately so bindings on the current page are also re-evaluated after its own
        // translations were refreshed.
        OnPropertyChanged(nameof(CurrentPage));
    }

    [RelayCommand]
    private async Task OpenQuickSearchAsync()
    {
        // The search text is cleared before searching, so opening the overlay first lists
        // unfiltered products and customers.
        IsQuickSearchOpen = true;
        QuickSearchText = string.Empty;
        await ExecuteQuickSearchAsync();
    }

    [RelayCommand]
    private void CloseQuickSearch()
    {
        IsQuickSearchOpen = false;
        QuickSearchResults.Clear();
        SelectedQuickSearchResult = null;
    }

    [RelayCommand]
    private async Task ExecuteQuickSearchAsync()
    {
        IsQuickSearchBusy = true;
        // Earlier results are cleared first, so a search that throws leaves an empty list; the
        // finally block still clears the busy flag.
        QuickSearchResults.Clear();

        try
        {
            // Surrounding spaces are dropped, so " 555 " searches for "555" and a blank entry
            // means no filter.
            var term = QuickSearchText.Trim();

            // Each result kind is searched only when the user may open its target workspace, so
            // hidden workspaces never appear in the results.
            if (CanNavigateTo("product-editor"))
            {
                // At most eight products come back; the catalog service does the matching on the
                // trimmed term.
                var products = await _productCatalog.SearchProductsAsync(term, 8);
                foreach (var product in products)
                {
                    QuickSearchResults.Add(new QuickSearchResultViewModel(
                        Tr.Get("Product"),
                        product.Name,
                        $"{product.Sku} | {Tr.Get("Stock")} {product.StockOnHand:N2} | {Tr.Get("Retail")} {product.RetailPrice:N2}",
                        "product-editor",
                        product.Id));
                }
            }

            if (CanNavigateTo("customers"))
            {
                var customers = _db.Customers.AsNoTracking();
                if (!string.IsNullOrWhiteSpace(term))
                {
                    // Wrapping the term in % gives a contains match in SQL LIKE: "555" becomes
                    // "%555%" and matches any name or phone holding those digits.
                    var pattern = $"%{term}%";
                    customers = customers.Where(x =>
                        EF.Functions.Like(x.Name, pattern) ||
                        x.Phone != null && EF.Functions.Like(x.Phone, pattern));
                }

                // Sorted by name and capped at eight; projecting four columns keeps the query from
                // loading whole customer rows.
                var customerResults = await customers
                    .OrderBy(x => x.Name)
                    .Take(8)
                    .Select(x => new
                    {
                        x.Id,
                        x.Name,
                        x.Phone,
                        x.Address
                    })
                    .ToListAsync();

                foreach (var customer in customerResults)
                {
                    // Empty parts are skipped, so a customer with phone "555-1234" and no address
                    // shows "555-1234" with no trailing separator.
                    var details = string.Join(" | ", new[] { customer.Phone, customer.Address }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                    QuickSearchResults.Add(new QuickSearchResultViewModel(
                        Tr.Get("Customer"),
                        customer.Name,
                        details,
                        "customers",
                        customer.Id));
                }
            }

            // Products are added before customers, so the first product is preselected when any
            // product matched; with no results the selection becomes null.
            SelectedQuickSearchResult = QuickSearchResults.FirstOrDefault();
        }
        finally
        {
            IsQuickSearchBusy = false;
        }
    }

    [RelayCommand]
    private void OpenQuickSearchResult(QuickSearchResultViewModel? result)
    {
        // A result passed from the view wins; otherwise the highlighted selection is opened, for
        // example when Enter is pressed without clicking.
        var target = result ?? SelectedQuickSearchResult;
        if (target is null)
        {
            return;
        }

        // The overlay closes before navigation; the results stay in the list until
        // CloseQuickSearch clears them.
        IsQuickSearchOpen = false;
        // The key and entity id go through the navigation service, whose NavigationRequested event
        // this model handles, so the target page receives the id as its parameter.
        _workspaceNavigationService.NavigateTo(target.TargetKey, target.Parameter);
    }

    [RelayCommand]
    private async Task NavigateAsync(NavigationItemViewModel item)
    {
        await NavigateToItemAsync(item, null);
    }
    
    [RelayCommand]
    private async Task NavigateToKeyAsync(string key)
    {
        // An unknown key does nothing, while a known but hidden key reaches NavigateToItemAsync
        // and shows the permission message.
        var item = NavigationItems.FirstOrDefault(x => x.Key == key);
        if (item is not null)
        {
            await NavigateAsync(item);
        }
    }

    private async void HandleWorkspaceNavigationRequested(object? sender, WorkspaceNavigationRequest request)
    {
        // A key missing from the list yields null, which NavigateToItemAsync reports as a
        // permission message rather than an error.
        var item = NavigationItems.FirstOrDefault(x => x.Key == request.Key);
        await NavigateToItemAsync(item, request.Parameter);
    }

    private async Task NavigateToItemAsync(NavigationItemViewModel? item, object? parameter, CancellationToken cancellationToken = default)
    {
        // Null or hidden items are refused before any selection change, so the current page and
        // highlight stay as they were.
        if (item is null || !item.IsVisible)
        {
            Notifications.Enqueue(Tr.Get("You do not have permission to open this workspace."));
            return;
        }

        // Clearing every highlight first keeps exactly one item selected, even if page creation
        // fails below.
        foreach (var navItem in NavigationItems)
        {
            navItem.IsSelected = false;
        }

        try
        {
            IsBusy = true;
            item.IsSelected = true;
            // The page is assigned only after its InitializeAsync finishes, so a failure never
            // leaves a half-loaded page on screen.
            CurrentPage = await CreatePageAsync(item, parameter, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any page-creation or initialization failure is replaced by an error page holding the
            // message, the full exception text and a UTC time stamp; the sidebar item stays
            // selected.
            CurrentPage = new WorkspaceErrorViewModel(
                item.Title,
                $"Failed to load page '{item.Title}'. {ex.Message}",
                ex.ToString(),
                DateTime.UtcNow);
            Notifications.Enqueue($"Failed to load {item.Title}. The issue was contained safely.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void BuildNavigation(IReadOnlyDictionary<FeatureKey, bool> flags)
    {
        // Clearing first lets the list be rebuilt without duplicates; the call order below is the
        // sidebar order, twenty items in all.
        NavigationItems.Clear();

        AddNavigationItem("dashboard", "Dashboard", PackIconKind.ViewDashboardOutline, flags);
        AddNavigationItem("pos", "POS", PackIconKind.CartOutline, flags);
        AddNavigationItem("cashbox", "Cashbox", PackIconKind.CashRegister, flags);
        AddNavigationItem("inventory", "Inventory", PackIconKind.PackageVariant, flags);
        AddNavigationItem("stock-intelligence", "Stock Intelligence", PackIconKind.Analytics, flags);
        AddNavigationItem("product-editor", "New Product", PackIconKind.PackageVariant, flags);
        AddNavigationItem("stock-entry", "Stock Entry", PackIconKind.Warehouse, flags);
        AddNavigationItem("godowns", "Godowns", PackIconKind.Warehouse, flags, FeatureKey.MultipleGodowns);
        AddNavigationItem("expiry", "Expiry Watch", PackIconKind.CalendarClockOutline, flags, FeatureKey.ExpiryDateTracking);
        AddNavigationItem("serials", "Serials & Warranty", PackIconKind.BarcodeScan, flags, FeatureKey.SerialWarrantyTracking);
        AddNavigationItem("b2b", "B2B Billing", PackIconKind.Receipt, flags, FeatureKey.B2BWholesaleBilling);
        AddNavigationItem("customers", "Customer Credit", PackIconKind.AccountGroupOutline, flags);
        AddNavigationItem("reports", "Reports", PackIconKind.ChartBar, flags);
        AddNavigationItem("expenses", "Expenses", PackIconKind.CashMinus, flags, FeatureKey.Accounting);
        AddNavigationItem("accounting", "Accounting", PackIconKind.BookOpenPageVariant, flags, FeatureKey.Accounting);
        AddNavigationItem("database", "Database & Backup", PackIconKind.DatabaseCogOutline, flags);
        AddNavigationItem("recycle-bin", "Recycle Bin", PackIconKind.DeleteRestore, flags);
        AddNavigationItem("user-management", "User Management", PackIconKind.AccountServiceOutline, flags);
        AddNavigationItem("profile", "Profile", PackIconKind.AccountOutline, flags);
        AddNavigationItem("settings", "Settings", PackIconKind.CogOutline, flags);
    }

    private void AddNavigationItem(string key, string title, PackIconKind icon, IReadOnlyDictionary<FeatureKey, bool> flags, FeatureKey? requiredFeature = null)
    {
        // Visibility is decided by WorkspaceAccessPolicy from the key, the current user and the
        // flag snapshot; requiredFeature is only stored on the item.
        var isVisible = WorkspaceAccessPolicy.CanAccessWorkspace(key, _currentUserService, flags);
        NavigationItems.Add(new NavigationItemViewModel(key, title, icon, isVisible, requiredFeature));
    }

    private bool CanNavigateTo(string key)
    {
        // Unknown keys count as not navigable, the same as hidden ones.
        return NavigationItems.FirstOrDefault(x => x.Key == key)?.IsVisible ?? false;
    }

    private async Task<object> CreatePageAsync(NavigationItemViewModel item, object? parameter, CancellationToken cancellationToken)
    {
        // Every page type comes from the service provider, so the container registrations decide
        // whether a page is new on each visit or reused; note that "settings" resolves
        // LegalCenterViewModel.
        var page = item.Key switch
        {
            "dashboard" => (object)_serviceProvider.GetRequiredService<ShellPageViewModel>(),
            "pos" => _serviceProvider.GetRequiredService<PosCheckoutViewModel>(),
            "cashbox" => _serviceProvider.GetRequiredService<CashboxViewModel>(),
            "inventory" => _serviceProvider.GetRequiredService<InventoryDashboardViewModel>(),
            "stock-intelligence" => _serviceProvider.GetRequiredService<InventoryIntelligenceViewModel>(),
            "product-editor" => _serviceProvider.GetRequiredService<ProductEditorViewModel>(),
            "stock-entry" => _serviceProvider.GetRequiredService<StockEntryViewModel>(),
            "godowns" => _serviceProvider.GetRequiredService<GodownManagementViewModel>(),
            "expiry" => _serviceProvider.GetRequiredService<ExpiryTrackingViewModel>(),
            "serials" => _serviceProvider.GetRequiredService<SerialWarrantyViewModel>(),
            "b2b" => _serviceProvider.GetRequiredService<B2bInvoiceViewModel>(),
            "customers" => _serviceProvider.GetRequiredService<CustomerAccountsViewModel>(),
            "reports" => _serviceProvider.GetRequiredService<ReportsDashboardViewModel>(),
            "expenses" => _serviceProvider.GetRequiredService<ExpenseTrackerViewModel>(),
            "accounting" => _serviceProvider.GetRequiredService<LedgerJournalViewModel>(),
            "database" => _serviceProvider.GetRequiredService<DatabaseManagerViewModel>(),
            "recycle-bin" => _serviceProvider.GetRequiredService<RecycleBinViewModel>(),
            "user-management" => _serviceProvider.GetRequiredService<UserManagementViewModel>(),
            "profile" => _serviceProvider.GetRequiredService<ProfileViewModel>(),
            "settings" => _serviceProvider.GetRequiredService<LegalCenterViewModel>(),
            _ => new ShellPageViewModel(item.Title, "Ready", item.Key)
        };

        // Only pages implementing IWorkspacePage receive the navigation parameter, for example a
        // product or customer id from quick search.
        if (page is IWorkspacePage workspacePage)
        {
            await workspacePage.InitializeAsync(parameter, cancellationToken);
        }

        return page;
    }
}
