/*
 * Boots the WPF desktop application. On startup it runs the Velopack hook, attaches global
 * exception handlers and fixes the thread and WPF element culture. It then builds a generic host
 * whose configuration includes a runtime settings JSON file and whose services are registered in
 * ConfigureServices. After the host starts, translations and the saved theme are applied and the
 * installed license is checked. Only a valid license leads on to database creation, schema
 * upgrades and seeding, and then to the setup wizard, login or main window. Serilog writes rolling
 * logs under the app storage Logs folder, and unhandled exceptions are also appended to a separate
 * dated error file whose path is shown to the user.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Accounting;
using TorreNex.Application.Analytics;
using TorreNex.Application.Customers;
using TorreNex.Application.Inventory;
using TorreNex.Application.Licensing;
using TorreNex.Application.Localization;
using TorreNex.Application.Messaging;
using TorreNex.Application.Printing;
using TorreNex.Application.Reports;
using TorreNex.Application.Sync;
using TorreNex.Application.Storage;
using TorreNex.Application.Branding;
using TorreNex.Desktop.Localization;
using TorreNex.Desktop.Services;
using TorreNex.Desktop.Services.Licensing;
using TorreNex.Desktop.ViewModels;
using TorreNex.Desktop.ViewModels.Admin;
using TorreNex.Desktop.ViewModels.Accounting;
using TorreNex.Desktop.ViewModels.Customers;
using TorreNex.Desktop.ViewModels.Inventory;
using TorreNex.Desktop.ViewModels.Sales;
using TorreNex.Desktop.ViewModels.Legal;
using TorreNex.Desktop.ViewModels.SystemSettings;
using TorreNex.Desktop;
using TorreNex.Desktop.Views;
using TorreNex.Desktop.Views.Admin;
using TorreNex.Desktop.Views.Accounting;
using TorreNex.Desktop.Views.Customers;
using TorreNex.Desktop.Views.Inventory;
using TorreNex.Desktop.Views.Sales;
using TorreNex.Desktop.Views.Legal;
using TorreNex.Desktop.Views.SystemSettings;
using TorreNex.Infrastructure.Accounting;
using TorreNex.Infrastructure.Customers;
using TorreNex.Infrastructure.Inventory;
using TorreNex.Infrastructure.Analytics;
using TorreNex.Infrastructure.Persistence;
using TorreNex.Infrastructure.Printing;
using TorreNex.Infrastructure.Reports;
using TorreNex.Infrastructure.Messaging;
using TorreNex.Infrastructure.Security;
using TorreNex.Infrastructure.Services;
using TorreNex.Infrastructure.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Velopack;

namespace TorreNex.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Size cap of 5 × 1024 × 1024 = 5,242,880 bytes, shared by the Serilog rolling file and the
    /// plain error file; the L suffix keeps the arithmetic in long.
    /// </summary>
    private const long MaxLogFileBytes = 5L * 1024 * 1024;
    /// <summary>
    /// Used both as Serilog's retainedFileTimeLimit and by CleanupOldLogFiles, which deletes any
    /// .log file last written more than three days ago.
    /// </summary>
    private static readonly TimeSpan LogRetention = TimeSpan.FromDays(3);
    /// <summary>
    /// Stays null if building the host throws, which is why OnExit checks it before stopping.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// MessageBox.Show pumps messages, so another dispatcher exception can arrive while a box is
    /// open; this flag suppresses a second popup during that time.
    /// </summary>
    private bool _isShowingDispatcherError;
    /// <summary>
    /// Signature and time of the last popup actually shown; together they drive the 15-second
    /// duplicate check in the dispatcher handler.
    /// </summary>
    private string? _lastDispatcherErrorSignature;
    private DateTime _lastDispatcherErrorAtUtc = DateTime.MinValue;

    /// <summary>
    /// OnStartup is an override and cannot return a Task, so all awaited startup work sits inside
    /// the try, and any failure ends in a message box and Shutdown(-1).
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Called before anything else so Velopack's install and update hooks run before a host or
        // window exists.
        VelopackApp.Build().Run();
        // Both handlers are attached before the try, so exceptions raised later, on the UI thread
        // or on other threads, are logged too.
        DispatcherUnhandledException += HandleDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += HandleDomainUnhandledException;

        base.OnStartup(e);

        var bangladeshCulture = CultureInfo.GetCultureInfo("en-IN");
        Thread.CurrentThread.CurrentCulture = bangladeshCulture;
        Thread.CurrentThread.CurrentUICulture = bangladeshCulture;
        // Overriding the default Language metadata makes WPF bindings format numbers and dates
        // with this culture instead of WPF's default en-US language tag.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(bangladeshCulture.IetfLanguageTag)));

        try
        {
            // The root folder must exist first because the settings file and the Logs folder live
            // under it.
            AppStoragePaths.EnsureRootDirectory();
            var runtimeSettingsPath = RuntimeSettingsFile.EnsureCreated();
            // The static logger is set before the host is built so the exception handlers can log
            // even if building fails; UseSerilog then builds the host's own logger from the same
            // ConfigureSerilog, and writeToProviders: false keeps events away from other Microsoft
            // logging providers.
            Log.Logger = CreateSerilogLogger();

            _host = Host.CreateDefaultBuilder(e.Args)
                .UseSerilog(
                    (_, _, loggerConfiguration) => ConfigureSerilog(loggerConfiguration),
                    writeToProviders: false)
                .ConfigureAppConfiguration((context, configuration) =>
                {
                    // optional: false means a missing settings file makes Build throw into the
                    // startup catch; reloadOnChange lets edits to the file reach configuration
                    // while the app runs.
                    configuration.AddJsonFile(runtimeSettingsPath, optional: false, reloadOnChange: true);
                })
                .ConfigureServices(ConfigureServices)
                .Build();

            // Starting the host also starts hosted services such as
            // InternalApiBridgeHostedService, before the license is checked.
            await _host.StartAsync();
            // Initialize the translation store once the host and its language service are available.
            Tr.Initialize(_host.Services.GetRequiredService<ILanguageService>());
            // Apply persisted light/dark mode after DI starts so Material Design
            // controls adopt readable colors before any module window is shown.
            var themeService = _host.Services.GetRequiredService<IThemeService>();
            themeService.ApplyBaseTheme(themeService.IsDarkMode);
            var licenseVerificationResult = await _host.Services
                .GetRequiredService<ILicenseVerificationService>()
                .VerifyInstalledLicenseAsync();

            // With an invalid license only the activation window is shown; the database is not
            // initialized and the host keeps running.
            if (!licenseVerificationResult.IsValid)
            {
                _host.Services.GetRequiredService<IAppWindowService>().ShowLicenseActivation();
                return;
            }

            // The database must be created and upgraded first because ShowInitialWindowAsync
            // queries UserAccounts.
            await InitializeDatabaseAsync(_host.Services);
            await ShowInitialWindowAsync(_host.Services);
        }
        catch (Exception exception)
        {
            // Only the exception message is shown here; exit code -1 marks a failed start.
            System.Windows.MessageBox.Show($"The application could not start.\n\n{exception.Message}", AppBranding.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    private void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
    {
        // Marking the exception handled keeps the application running after a UI-thread exception
        // instead of terminating it.
        args.Handled = true;
        // Logging happens before the duplicate check, so every occurrence is recorded even when
        // its popup is suppressed.
        var logPath = LogException(args.Exception);
        var signature = BuildExceptionSignature(args.Exception);
        var now = DateTime.UtcNow;

        // A single root cause can surface through several nested XAML dispatcher
        // exceptions. Keep the complete details in the log, but avoid a stack of
        // nearly identical modal popups that buries the original issue.
        if (_isShowingDispatcherError || (signature == _lastDispatcherErrorSignature
                                         && now - _lastDispatcherErrorAtUtc < TimeSpan.FromSeconds(15)))
        {
            return;
        }

        // Only shown popups update these fields, so the 15-second window runs from the last shown
        // one: the same type and message at 0 s and again at 10 s gives one popup, and a third at
        // 20 s gives another because 20 s is not under 15 s.
        _lastDispatcherErrorSignature = signature;
        _lastDispatcherErrorAtUtc = now;
        _isShowingDispatcherError = true;

        try
        {
            System.Windows.MessageBox.Show(
                "An unexpected UI issue was handled safely.\n\n"
                + $"Details were saved to:\n{logPath}",
                "TORRENEX",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Resetting in finally means a failing MessageBox.Show cannot leave all later popups
            // suppressed.
            _isShowingDispatcherError = false;
        }
    }

    private static void HandleDomainUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        // ExceptionObject is typed object and need not be an Exception, so a placeholder exception
        // is logged in that case; this event has no Handled flag to cancel.
        var exception = args.ExceptionObject as Exception ?? new InvalidOperationException("Unknown fatal application error.");
        var logPath = LogException(exception);
        System.Windows.MessageBox.Show(
            $"A critical system issue occurred and was logged.\n\nDetails were saved to:\n{logPath}",
            "TORRENEX",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private static string LogException(Exception exception)
    {
        // This writes through Serilog and also to a separate plain-text file, so the returned path
        // shown to the user is the direct file. When that file cannot be written, the log folder is
        // returned instead, so the I/O failure does not escape the exception handlers.
        Log.Error(exception, "Unhandled application exception");

        var logDirectory = GetLogDirectory();
        try
        {
            // The folder is recreated in case it was removed after startup, and old files are
            // pruned on every error write.
            Directory.CreateDirectory(logDirectory);
            CleanupOldLogFiles(logDirectory);
            var filePath = GetWritableUiErrorLogPath(logDirectory);
            // Each entry is a 60-character '=' separator, a round-trip ISO 8601 UTC timestamp,
            // then exception.ToString() with stack trace and inner exceptions.
            var builder = new StringBuilder()
                .AppendLine(new string('=', 60))
                .AppendLine($"Timestamp UTC: {DateTime.UtcNow:O}")
                .AppendLine(exception.ToString());
            File.AppendAllText(filePath, builder.ToString());
            return filePath;
        }
        catch (Exception writeException) when (writeException is IOException or UnauthorizedAccessException)
        {
            return logDirectory;
        }
    }

    /// <summary>
    /// Builds the standalone logger used before the host exists.
    /// </summary>
    private static Serilog.Core.Logger CreateSerilogLogger()
    {
        var loggerConfiguration = new LoggerConfiguration();
        ConfigureSerilog(loggerConfiguration);
        return loggerConfiguration.CreateLogger();
    }

    private static void ConfigureSerilog(LoggerConfiguration loggerConfiguration)
    {
        // Runs for both the bootstrap logger and the host logger, so folder creation and cleanup
        // happen each time.
        var logDirectory = GetLogDirectory();
        Directory.CreateDirectory(logDirectory);
        CleanupOldLogFiles(logDirectory);

        // Information and above are kept in general, but Microsoft and EF Core sources only from
        // Warning upward.
        loggerConfiguration
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(logDirectory, "application-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                fileSizeLimitBytes: MaxLogFileBytes,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 31,
                retainedFileTimeLimit: LogRetention,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
    }

    private static string GetLogDirectory()
    {
        return AppStoragePaths.GetPath("Logs");
    }

    private static string GetWritableUiErrorLogPath(string logDirectory)
    {
        // The file name carries only the UTC date, so one error file per day is used until it
        // reaches the size cap.
        var datedLog = Path.Combine(logDirectory, $"app-errors-{DateTime.UtcNow:yyyyMMdd}.log");
        if (!File.Exists(datedLog) || new FileInfo(datedLog).Length < MaxLogFileBytes)
        {
            return datedLog;
        }

        // Once the dated file holds 5,242,880 bytes or more, each error gets a new file named to
        // the millisecond, because the dated file stays full for the rest of that day.
        return Path.Combine(logDirectory, $"app-errors-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}.log");
    }

    /// <summary>
    /// Matches every .log file in the folder, both Serilog and error files, by last write time
    /// rather than by name; a file that cannot be read or deleted is skipped.
    /// </summary>
    private static void CleanupOldLogFiles(string logDirectory)
    {
        var cutoff = DateTime.UtcNow.Subtract(LogRetention);
        foreach (var file in Directory.EnumerateFiles(logDirectory, "*.log"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Log cleanup is best-effort and must never prevent app startup.
            }
        }
    }

    /// <summary>
    /// Uses only the type's full name and the message, with no stack trace, so the same error
    /// thrown from different places counts as a duplicate.
    /// </summary>
    private static string BuildExceptionSignature(Exception exception)
    {
        return $"{exception.GetType().FullName}:{exception.Message}";
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Blocks the UI thread for at most five seconds while hosted services stop; GetResult
            // rethrows the original exception rather than an AggregateException.
            _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            _host.Dispose();
        }

        // Flushed last so log events written while the host stops still reach the file.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// The DbContext factory is a singleton, and the transient AppDbContext registration gives each
    /// resolution a fresh context from it, which that consumer must dispose. The file name comes
    /// from Database:FileName, falling back to LocalDatabasePath.DefaultFileName.
    /// </summary>
    private static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
    {
        services.AddDbContextFactory<AppDbContext>(options =>
        {
            var databasePath = LocalDatabasePath.GetDefaultDatabasePath(
                context.Configuration["Database:FileName"] ?? LocalDatabasePath.DefaultFileName);
            options.UseSqlite($"Data Source={databasePath}");
        }, ServiceLifetime.Singleton);
        services.AddTransient(provider => provider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext());
        services.AddSingleton<IDispatcherService, WpfDispatcherService>();
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        services.AddSingleton<IFeatureGate, EfFeatureGate>();
        services.AddSingleton<IThemeService, MaterialThemeService>();
        services.AddSingleton<IAppWindowService, AppWindowService>();
        services.AddSingleton<IWorkspaceNavigationService, WorkspaceNavigationService>();
        services.AddSingleton<IPrintingService, QuestPdfPrintingService>();
        services.AddSingleton<IAccountingService, AccountingService>();
        services.AddSingleton<IAnalyticsService, AnalyticsService>();
        services.AddSingleton<ICustomerAccountService, CustomerAccountService>();
        services.AddSingleton<IInventoryIntelligenceService, InventoryIntelligenceService>();
        services.AddSingleton<IExcelReportExportService, ExcelReportExportService>();
        services.AddSingleton<ILanSyncSettings, LanSyncSettings>();
        services.AddSingleton<ILanSyncClient, HttpLanSyncClient>();
        services.AddSingleton<IProductCatalogService, CachedProductCatalogService>();
        services.AddSingleton<ISalesSyncService, SalesSyncService>();
        services.AddSingleton<ILicenseVerificationService, LicenseVerificationService>();
        services.AddSingleton<IUpdateService, VelopackUpdateService>();
        services.AddSingleton<IDatabaseBackupService, SqliteBackupService>();
        services.AddSingleton<IShiftManagementService, ShiftManagementService>();
        services.AddSingleton<IParkedOrderService, ParkedOrderService>();
        services.AddSingleton<ICurrentUserService, CurrentUserService>();
        services.AddSingleton<IUserSessionService, UserSessionService>();
        services.AddSingleton<IPrintPreviewService, PrintPreviewService>();
        // Registers IHttpClientFactory for services that need HTTP clients.
        services.AddHttpClient();
        services.AddSingleton<ILanguageService, LanguageService>();
        services.AddSingleton<ISmsService, BangladeshiSmsService>();
        services.AddSingleton<ICsvDataService, CsvDataService>();
        // Hosted services are started by the host's StartAsync and stopped by StopAsync in OnExit.
        services.AddHostedService<InternalApiBridgeHostedService>();

        // View models and views are transient, so each window or page resolution gets a new
        // instance, while the services above are shared singletons.
        services.AddTransient<MainViewModel>();
        services.AddTransient<ShellPageViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<UserManagementViewModel>();
        services.AddTransient<LicenseActivationViewModel>();
        services.AddTransient<SetupWizardViewModel>();
        services.AddTransient<ExpenseTrackerViewModel>();
        services.AddTransient<CashboxViewModel>();
        services.AddTransient<LedgerJournalViewModel>();
        services.AddTransient<ReportsDashboardViewModel>();
        services.AddTransient<CustomerAccountsViewModel>();
        services.AddTransient<LegalCenterViewModel>();
        services.AddTransient<InventoryDashboardViewModel>();
        services.AddTransient<InventoryIntelligenceViewModel>();
        services.AddTransient<ExpiryTrackingViewModel>();
        services.AddTransient<GodownManagementViewModel>();
        services.AddTransient<SerialWarrantyViewModel>();
        services.AddTransient<ProductEditorViewModel>();
        services.AddTransient<StockEntryViewModel>();
        services.AddTransient<PosCheckoutViewModel>();
        services.AddTransient<B2bInvoiceViewModel>();
        services.AddTransient<DatabaseManagerViewModel>();
        services.AddTransient<RecycleBinViewModel>();
        services.AddTransient<ProfileViewModel>();

        services.AddTransient<MainWindow>();
        services.AddTransient<LoginView>();
        services.AddTransient<UserManagementView>();
        services.AddTransient<LicenseActivationView>();
        services.AddTransient<SetupWizardView>();
        services.AddTransient<ShellPageView>();
        services.AddTransient<ExpenseTrackerView>();
        services.AddTransient<CashboxView>();
        services.AddTransient<LedgerJournalView>();
        services.AddTransient<ReportsDashboardView>();
        services.AddTransient<CustomerAccountsView>();
        services.AddTransient<LegalCenterView>();
        services.AddTransient<InventoryDashboardView>();
        services.AddTransient<InventoryIntelligenceView>();
        services.AddTransient<ExpiryTrackingView>();
        services.AddTransient<GodownManagementView>();
        services.AddTransient<SerialWarrantyView>();
        services.AddTransient<ProductEditorView>();
        services.AddTransient<StockEntryView>();
        services.AddTransient<PosCheckoutControl>();
        services.AddTransient<B2bInvoiceView>();
        services.AddTransient<DatabaseManagerView>();
        services.AddTransient<RecycleBinView>();
        services.AddTransient<ProfileView>();
    }

    /// <summary>
    /// EnsureCreatedAsync builds the schema from the model only when the database does not exist
    /// and leaves an existing one untouched, so later model changes reach existing files only
    /// through DatabaseSchemaUpgrader.
    /// </summary>
    private static async Task InitializeDatabaseAsync(IServiceProvider services)
    {
        await using var db = await services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        await db.Database.EnsureCreatedAsync();

        // Apply the safe schema upgrades, seed static data, then apply the
        // upgrades once more so seeded data is covered as well.
        await DatabaseSchemaUpgrader.ApplySafeUpgradesAsync(db);
        await DatabaseSeeder.SeedStaticDataAsync(db);
        await DatabaseSchemaUpgrader.ApplySafeUpgradesAsync(db);
    }

    /// <summary>
    /// No user accounts means first run, so the setup wizard opens; otherwise a restored session
    /// opens the main window and anything else shows Login.
    /// </summary>
    private static async Task ShowInitialWindowAsync(IServiceProvider services)
    {
        await using var db = await services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        var hasUsers = await db.UserAccounts.AnyAsync();
        var windowService = services.GetRequiredService<IAppWindowService>();

        if (hasUsers)
        {
            // Restore a persisted session when possible; otherwise show Login.
            var sessionService = services.GetRequiredService<IUserSessionService>();
            if (await sessionService.TryRestoreAsync())
            {
                windowService.ShowMainWindow();
            }
            else
            {
                windowService.ShowLoginView();
            }
        }
        else
        {
            windowService.ShowSetupWizard();
        }
    }
}
