/*
 * Drives the license activation screen. It shows this machine's hardware identifier, and
 * InitializeAsync checks an already installed license. The Activate command installs a typed key
 * instead. A valid license produces a status line. The database is then created if needed and
 * seeded, and the window service opens either the main window or the setup wizard, depending on
 * whether any user account exists. Labels holds translated texts keyed by their English source and
 * is rebuilt whenever the language changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreNex.Application.Licensing;
using TorreNex.Application.Localization;
using TorreNex.Desktop.Services;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace TorreNex.Desktop.ViewModels;

public sealed partial class LicenseActivationViewModel : ObservableObject
{
    private readonly ILicenseVerificationService _licenseVerificationService;
    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;
    private readonly IAppWindowService _windowService;
    private readonly ILanguageService _languageService;
    /// <summary>
    /// Keys are the untranslated English texts and values the current translations; the dictionary
    /// raises no change notifications of its own.
    /// </summary>
    public Dictionary<string, string> Labels { get; } = new();

    [ObservableProperty] private string hardwareId;
    [ObservableProperty] private string licenseKey = "";
    [ObservableProperty] private string errorMessage = "";
    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private bool isBusy;

    public LicenseActivationViewModel(
        ILicenseVerificationService licenseVerificationService,
        IDbContextFactory<AppDbContext> dbContextFactory,
        IAppWindowService windowService,
        ILanguageService languageService)
    {
        _licenseVerificationService = licenseVerificationService;
        _dbContextFactory = dbContextFactory;
        _windowService = windowService;
        _languageService = languageService;
        // Read once at construction, so the displayed identifier is not refreshed later.
        HardwareId = _licenseVerificationService.GetHardwareId();
        UpdateLabels();
        // An empty property name tells WPF that every property changed, which forces bindings to
        // re-read Labels after it is refilled.
        _languageService.LanguageChanged += (_, _) => { UpdateLabels(); OnPropertyChanged(string.Empty); };
    }

    private void UpdateLabels()
    {
        Labels.Clear();
        Labels["Activation"] = _languageService.Translate("Activation");
        Labels["Activate your licensed ZaldaNia BD installation. This copy is hardware locked for secure offline commercial use."] = _languageService.Translate("Activate your licensed ZaldaNia BD installation. This copy is hardware locked for secure offline commercial use.");
        Labels["Hardware ID"] = _languageService.Translate("Hardware ID");
        Labels["Copy"] = _languageService.Translate("Copy");
        Labels["License Key"] = _languageService.Translate("License Key");
        Labels["Activate"] = _languageService.Translate("Activate");
    }

    /// <summary>
    /// Whitespace-only text counts as no error, so the error area stays hidden.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// HasError is computed and has no notification of its own, so it is raised whenever its source
    /// changes.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    /// <summary>
    /// Has no catch, so exceptions from verification or database setup reach the caller. On an
    /// invalid result the service's message becomes the error, and the screen stays open.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var result = await _licenseVerificationService.VerifyInstalledLicenseAsync(cancellationToken);
        if (result.IsValid)
        {
            StatusMessage = BuildLicenseMessage(result);
            await ContinueToApplicationAsync(cancellationToken);
        }
        else
        {
            ErrorMessage = result.Message;
        }
    }

    [RelayCommand]
    private void CopyHardwareId()
    {
        Clipboard.SetText(HardwareId);
        StatusMessage = _languageService.Translate("Hardware ID copied.");
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // Both messages are cleared first so text from a previous attempt does not linger beside
        // the new outcome.
        ErrorMessage = "";
        StatusMessage = "";

        // A blank key is rejected before the service is called, and IsBusy is never set.
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            ErrorMessage = _languageService.Translate("Enter the license key provided by the vendor.");
            return;
        }

        // Covers both the install and the database work in ContinueToApplicationAsync. The finally
        // block resets it on every exit path: success, early return or exception.
        IsBusy = true;
        try
        {
            var result = await _licenseVerificationService.InstallLicenseAsync(LicenseKey);
            if (!result.IsValid)
            {
                ErrorMessage = result.Message;
                return;
            }

            // The key is cleared only after a valid install. A rejected key stays in the box for
            // correction.
            LicenseKey = "";
            StatusMessage = BuildLicenseMessage(result);
            await ContinueToApplicationAsync();
        }
        catch (Exception exception)
        {
            // Any failure, including one from database creation or seeding, is shown as error text
            // instead of propagating.
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ContinueToApplicationAsync(CancellationToken cancellationToken = default)
    {
        // The context is disposed when the method ends. Creating the schema must come before
        // seeding and before the user query, which need the tables.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        await db.Database.EnsureCreatedAsync(cancellationToken);
        await DatabaseSeeder.SeedStaticDataAsync(db, cancellationToken);

        // No user account at all is treated as a first run and leads to the setup wizard.
        var hasUsers = await db.UserAccounts.AnyAsync(cancellationToken);
        if (hasUsers)
        {
            _windowService.ShowMainWindowAndCloseActivation();
        }
        else
        {
            _windowService.ShowSetupWizardAndCloseActivation();
        }
    }

    private string BuildLicenseMessage(LicenseVerificationResult result)
    {
        // Without license details, only the service's message is shown.
        if (result.License is null)
        {
            return result.Message;
        }

        // A UTC expiry is converted to local time and formatted as day, abbreviated month and
        // four-digit year in the current culture. No expiry yields the translated word
        // "perpetual".
        var expiry = result.License.ExpiresUtc.HasValue
            ? string.Format(_languageService.Translate("expires {0}"), result.License.ExpiresUtc.Value.ToLocalTime().ToString("dd-MMM-yyyy"))
            : _languageService.Translate("perpetual");

        // Produces text such as "<message> <customer> (<edition>, perpetual)."
        return $"{result.Message} {result.License.CustomerName} ({result.License.Edition}, {expiry}).";
    }
}
