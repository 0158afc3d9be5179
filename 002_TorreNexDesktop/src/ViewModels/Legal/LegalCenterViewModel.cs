/*
 * Backs the settings and about page, exposing translated labels, branding details, license data,
 * language switching and the update flow for binding. Nearly every text property calls Tr.Get on
 * each read, so raising a change notification is enough to re-translate it. License values come
 * from _cachedLicense, which stays null until InitializeAsync verifies the installed license, so
 * bindings show fallback text before then. Update state lives in the update service, and both its
 * events and the update command re-raise UpdateStatusLabel so the label follows CurrentStatus and
 * the download percentage.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Branding;
using TorreNex.Application.Licensing;
using TorreNex.Application.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TorreNex.Desktop.Localization;
namespace TorreNex.Desktop.ViewModels.Legal;

public sealed partial class LegalCenterViewModel : ObservableObject, IWorkspacePage
{
    private readonly ILicenseVerificationService _licenseService;
    private readonly ILanguageService _languageService;
    private readonly IUpdateService _updateService;
    /// <summary>
    /// Null until InitializeAsync stores the verification result, and also null when that result
    /// carries no license; the License properties then show their fallback text.
    /// </summary>
    private LicenseInfo? _cachedLicense;

    private const string OfficialSetupUrl = "https://updates.vendor-soft.example/erp-pos/stable/TorreNex-win-Setup.exe";

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isCheckingUpdates;

    [ObservableProperty]
    private int downloadProgress;

    public LegalCenterViewModel(
        ILicenseVerificationService licenseService,
        ILanguageService languageService,
        IUpdateService updateService)
    {
        _licenseService = licenseService;
        _languageService = languageService;
        _updateService = updateService;

        // An empty property name tells bindings that every property changed, so all Tr.Get-based
        // labels are read again in the newly chosen language.
        _languageService.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(string.Empty);
        };

        _updateService.UpdateReady += (_, _) => OnPropertyChanged(nameof(UpdateStatusLabel));
        // DownloadProgress is stored first because UpdateStatusLabel appends it; the label is then
        // re-raised so the shown percentage follows each progress report.
        _updateService.DownloadProgressChanged += (_, progress) => 
        {
            DownloadProgress = progress;
            OnPropertyChanged(nameof(UpdateStatusLabel));
        };
    }

    public string Title => Tr.Get("Settings");
    public string Subtitle => Tr.Get("Product, vendor, licensing, privacy and support information");
    public string CheckForUpdatesLabel => Tr.Get("Check for Update");
    /// <summary>
    /// Shows service status only when it is set and not "Idle". A key containing "{0}" gets
    /// NewVersion (or empty) filled in, and the percentage is appended, so status S at progress 40
    /// reads as the translation of S followed by " (40%)". Otherwise it falls back to the current
    /// version text.
    /// </summary>
    public string UpdateStatusLabel => !string.IsNullOrWhiteSpace(_updateService.CurrentStatus) && _updateService.CurrentStatus != "Idle"
        ? (_updateService.CurrentStatus.Contains("{0}") 
            ? Tr.Get(_updateService.CurrentStatus, _updateService.NewVersion ?? "") 
            : Tr.Get(_updateService.CurrentStatus)) + $" ({DownloadProgress}%)"
        : Tr.Get("Current version") + ": " + AppBranding.ProductVersion;

    public string ProductName => "TORRENEX";
    public string ProductSubtitle => Tr.Get("Offline ERP and POS for Bangladesh businesses");
    public string ProductDescription => Tr.Get("A secure, offline ERP and POS platform for retail, wholesale, inventory, accounting and reporting.");

    public string CompanyName => AppBranding.CompanyName;
    public string CompanyWebsite => AppBranding.CompanyWebsite;
    public string CompanyWebsiteLine => string.Format(Tr.Get("Website: {0}"), CompanyWebsite);

    public string CreatorName => AppBranding.CreatorName;
    public string CreatorPortfolioUrl => AppBranding.CreatorPortfolioUrl;
    public string CreatorRoleLine => Tr.Get("Founder, ZaldaNia BD");

    public string SupportEmail => AppBranding.SupportEmail;
    public string SupportPhone => AppBranding.SupportPhone;
    public string HeadOfficeAddress => AppBranding.HeadOfficeAddress;
    public string HeadOfficeLine => string.Format(Tr.Get("HQ Location: {0}"), HeadOfficeAddress);
    public string WhatsAppSupportLine => string.Format(Tr.Get("WhatsApp Support: {0}"), SupportPhone);
    public string EmailSupportLine => Tr.Get("Emails: support@zaldania-bd.com | ceo@zaldania-bd.com | hr@zaldania-bd.com");
    public string FacebookLine => Tr.Get("Facebook: https://www.facebook.com/ZaldaNiaBD");
    public string YouTubeLine => Tr.Get("YouTube: https://www.youtube.com/@zaldania");
    public string LinkedInLine => Tr.Get("LinkedIn: https://www.linkedin.com/company/zaldania-bd/");
    public string PrivacyPolicyUrl => AppBranding.PrivacyPolicyUrl;
    public string LicenseTermsUrl => AppBranding.LicenseTermsUrl;

    public string VendorLine => Tr.Get(AppBranding.VendorLine);
    public string LicenseSummary => Tr.Get(AppBranding.LicenseSummary);
    public string PrivacySummary => Tr.Get(AppBranding.PrivacySummary);
    public string Copyright => Tr.Get(AppBranding.Copyright);

    public string LicenseEdition => _cachedLicense?.Edition ?? Tr.Get("Standard / Trial");
    /// <summary>
    /// A missing license or one with no ExpiresUtc shows "Never"; otherwise the expiry is converted
    /// to local time and formatted as two-digit day, abbreviated month name and four-digit year.
    /// </summary>
    public string LicenseExpiry => _cachedLicense?.ExpiresUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? Tr.Get("Never");
    public string LicenseId => _cachedLicense?.LicenseId ?? Tr.Get("Unregistered");
    public string LicenseHardwareId => _cachedLicense?.HardwareId ?? "—";
    public string LicenseStatusLabel => Tr.Get("Activated (Hardware Locked)");

    public string LanguageSettingsLabel => Tr.Get("Language Settings");
    public string LanguageSettingsDescription => Tr.Get("Choose the language used across the software.");
    public string CurrentLanguageName => _languageService.CurrentLanguage == AppLanguage.Bangla ? Tr.Get("Bangla") : Tr.Get("English");
    public string EnglishLanguageLabel => Tr.Get("English");
    public string BanglaLanguageLabel => Tr.Get("Bangla");

    public string CompanyLabel => Tr.Get("Company");
    public string SoftwareCreatorLabel => Tr.Get("Software Creator");
    public string OpenCompanyWebsiteLabel => Tr.Get("Open Company Website");
    public string OpenPortfolioLabel => Tr.Get("Open Portfolio");
    public string LicensingLabel => Tr.Get("Licensing");
    public string EditionLabel => Tr.Get("Edition");
    public string HardwareIdLabel => Tr.Get("Hardware ID");
    public string ExpiresLabel => Tr.Get("Expires");
    public string StatusLabel => Tr.Get("Status");
    public string IdLabel => Tr.Get("ID");
    public string LicenseTermsLabel => Tr.Get("License Terms");
    public string PrivacyLabel => Tr.Get("Privacy");
    public string PrivacyPolicyLabel => Tr.Get("Privacy Policy");
    public string SupportLabel => Tr.Get("Support");

    /// <summary>
    /// Awaits license verification, caches its License, then raises change for the license
    /// properties, since they are computed from _cachedLicense and would not otherwise refresh.
    /// </summary>
    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        var result = await _licenseService.VerifyInstalledLicenseAsync(cancellationToken);
        _cachedLicense = result.License;

        OnPropertyChanged(nameof(LicenseEdition));
        OnPropertyChanged(nameof(LicenseExpiry));
        OnPropertyChanged(nameof(LicenseId));
        OnPropertyChanged(nameof(LicenseHardwareId));
        OnPropertyChanged(nameof(LicenseStatusLabel));
    }

    [RelayCommand]
    private void SetEnglishLanguage() => _languageService.SetLanguage(AppLanguage.English);

    [RelayCommand]
    private void SetBanglaLanguage() => _languageService.SetLanguage(AppLanguage.Bangla);

    [RelayCommand]
    private void OpenCompanyWebsite() => OpenUrl(AppBranding.CompanyWebsite);

    [RelayCommand]
    private void OpenCreatorPortfolio() => OpenUrl(AppBranding.CreatorPortfolioUrl);

    [RelayCommand]
    private void OpenPrivacyPolicy() => OpenUrl(AppBranding.PrivacyPolicyUrl);

    [RelayCommand]
    private void OpenLicenseTerms() => OpenUrl(AppBranding.LicenseTermsUrl);

    /// <summary>
    /// Each press takes one of three paths: a copy not marked installed opens the official setup
    /// instead; a press after a finished download applies it and restarts; otherwise it runs a
    /// manual check and shows the result. The generated command passes its cancellation token
    /// through.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!_updateService.IsInstalled)
            {
                StatusMessage = Tr.Get("This copy was not installed by the TORRENEX updater. Opening the official setup so future in-app updates will work.");
                // Passing false keeps the explanation just set instead of replacing it with the
                // "Opened" text.
                OpenUrl(OfficialSetupUrl, false);
                return;
            }

            // Matches the translated text set below when a download finished, so the second press
            // installs rather than checking again.
            if (StatusMessage == Tr.Get("Download finished. Ready to install."))
            {
                await _updateService.ApplyDownloadedUpdateAndRestartAsync(cancellationToken);
                return;
            }

            IsCheckingUpdates = true;
            StatusMessage = Tr.Get("Checking for updates...");
            OnPropertyChanged(nameof(UpdateStatusLabel));

            await _updateService.CheckForUpdatesManuallyAsync(cancellationToken);
            // CurrentStatus is an untranslated key, so it is passed through Tr.Get for display,
            // with NewVersion filled into a "{0}" placeholder as UpdateStatusLabel does.
            StatusMessage = Tr.Get(_updateService.CurrentStatus, _updateService.NewVersion ?? "");
            OnPropertyChanged(nameof(UpdateStatusLabel));

            // Compared against the raw status key; the translated ready text is then stored so the
            // next press takes the install branch above.
            if (_updateService.CurrentStatus == "Download finished. Ready to install.")
            {
                StatusMessage = Tr.Get("Download finished. Ready to install.");
            }
        }
        catch (System.Exception ex)
        {
            // Any exception from the check or install, cancellation included, ends up as a status
            // message rather than leaving the command.
            StatusMessage = Tr.Get("Update check failed") + ": " + ex.Message;
        }
        finally
        {
            // Runs on every path, including the early returns, so the busy flag is cleared and the
            // label re-read after each attempt.
            IsCheckingUpdates = false;
            OnPropertyChanged(nameof(UpdateStatusLabel));
        }
    }

    /// <summary>
    /// UseShellExecute hands the URL to the operating system's default handler; without it,
    /// Process.Start would try to run the URL as an executable. Failures are reported through
    /// StatusMessage instead of being thrown, and updateStatus false leaves the current message in
    /// place on success.
    /// </summary>
    private void OpenUrl(string url, bool updateStatus = true)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            if (updateStatus)
            {
                StatusMessage = string.Format(Tr.Get("Opened {0}"), url);
            }
        }
        catch (System.Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}
