using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Accounting;
using TorreNex.Application.Analytics;
using TorreNex.Application.Customers;
using TorreNex.Application.Inventory;
using TorreNex.Application.Localization;
using TorreNex.Application.Licensing;
using TorreNex.Application.Messaging;
using TorreNex.Application.Printing;
using TorreNex.Application.Reports;
using TorreNex.Application.Sync;
using TorreNex.Desktop.Services;
using TorreNex.Desktop.Services.Licensing;
using TorreNex.Infrastructure.Persistence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorreNex.Tests;

/// <summary>
/// The program's services joined as App.ConfigureServices joins them (without the WPF ones), on a
/// new SQLite file under a temporary storage root, started as App.InitializeDatabaseAsync starts it.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    /// <summary>AppStoragePaths reads the user's local data folder, on Linux $XDG_DATA_HOME.</summary>
    public static readonly string StorageRoot = Path.Combine(Path.GetTempPath(), "torrenex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void UseTemporaryStorageRoot()
    {
        Directory.CreateDirectory(StorageRoot);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", StorageRoot);
    }

    private TestApp(IDictionary<string, string?>? settings, Action<IServiceCollection>? configure)
    {
        DatabaseFileName = $"test-{Guid.NewGuid():N}.sqlite3";
        var values = new Dictionary<string, string?> { ["Database:FileName"] = DatabaseFileName };
        foreach (var setting in settings ?? new Dictionary<string, string?>())
        {
            values[setting.Key] = setting.Value;
        }

        Configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        DatabasePath = LocalDatabasePath.GetDefaultDatabasePath(DatabaseFileName);

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(Configuration);
        services.AddDbContextFactory<AppDbContext>(options => options.UseSqlite($"Data Source={DatabasePath}"), ServiceLifetime.Singleton);
        services.AddTransient(provider => provider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext());
        services.AddSingleton<IPasswordHasher, TorreNex.Infrastructure.Security.Pbkdf2PasswordHasher>();
        services.AddSingleton<IFeatureGate, TorreNex.Infrastructure.Services.EfFeatureGate>();
        services.AddSingleton<IPrintingService, TorreNex.Infrastructure.Printing.QuestPdfPrintingService>();
        services.AddSingleton<IAccountingService, TorreNex.Infrastructure.Accounting.AccountingService>();
        services.AddSingleton<IAnalyticsService, TorreNex.Infrastructure.Analytics.AnalyticsService>();
        services.AddSingleton<ICustomerAccountService, TorreNex.Infrastructure.Customers.CustomerAccountService>();
        services.AddSingleton<IInventoryIntelligenceService, TorreNex.Infrastructure.Inventory.InventoryIntelligenceService>();
        services.AddSingleton<IExcelReportExportService, TorreNex.Infrastructure.Reports.ExcelReportExportService>();
        services.AddSingleton<ILanSyncSettings, TorreNex.Infrastructure.Sync.LanSyncSettings>();
        services.AddSingleton<ILanSyncClient, TorreNex.Infrastructure.Sync.HttpLanSyncClient>();
        services.AddSingleton<IProductCatalogService, TorreNex.Infrastructure.Sync.CachedProductCatalogService>();
        services.AddSingleton<ISalesSyncService, TorreNex.Infrastructure.Sync.SalesSyncService>();
        services.AddSingleton<ILicenseVerificationService, LicenseVerificationService>();
        services.AddSingleton<IUpdateService, TorreNex.Infrastructure.Services.VelopackUpdateService>();
        services.AddSingleton<IDatabaseBackupService, TorreNex.Infrastructure.Services.SqliteBackupService>();
        services.AddSingleton<IShiftManagementService, TorreNex.Infrastructure.Services.ShiftManagementService>();
        services.AddSingleton<IParkedOrderService, TorreNex.Infrastructure.Services.ParkedOrderService>();
        services.AddSingleton<ICurrentUserService, TorreNex.Infrastructure.Services.CurrentUserService>();
        services.AddHttpClient();
        services.AddSingleton<ILanguageService, LanguageService>();
        services.AddSingleton<ISmsService, TorreNex.Infrastructure.Messaging.BangladeshiSmsService>();
        services.AddSingleton<ICsvDataService, TorreNex.Infrastructure.Services.CsvDataService>();
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public string DatabaseFileName { get; }

    public string DatabasePath { get; }

    public IConfigurationRoot Configuration { get; }

    public ServiceProvider Services { get; }

    /// <summary>
    /// Starts a new database. settings are configuration values (e.g. "LanSync:Mode"); configure
    /// replaces registrations, e.g. a fixed licence state.
    /// </summary>
    public static async Task<TestApp> StartAsync(IDictionary<string, string?>? settings = null, Action<IServiceCollection>? configure = null)
    {
        var app = new TestApp(settings, configure);
        await using var db = app.CreateDb();
        await db.Database.EnsureCreatedAsync();
        await DatabaseSchemaUpgrader.ApplySafeUpgradesAsync(db);
        await DatabaseSeeder.SeedStaticDataAsync(db);
        await DatabaseSchemaUpgrader.ApplySafeUpgradesAsync(db);
        return app;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public AppDbContext CreateDb() => Get<IDbContextFactory<AppDbContext>>().CreateDbContext();

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
}
