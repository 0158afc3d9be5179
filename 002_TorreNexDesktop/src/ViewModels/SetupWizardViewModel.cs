/*
 * Drives the first-run setup screen: it collects a business profile, an administrator login and a
 * set of module switches, and writes them to the database in one transaction. Choosing a business
 * type resets the switches from a preset table, and the user edits on top of those defaults. The
 * create command validates the input, refuses to run if any user account already exists, then
 * upserts the profile, the admin user, a role holding an Allow entry for every stored permission,
 * the feature flags and an audit entry before committing. After the commit it signs the admin in,
 * tries to seed sample data for the chosen type without letting a failure stop setup, and hands
 * over to the main window.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Desktop.Services;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Security;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TorreNex.Desktop.Localization;
using Serilog;

namespace TorreNex.Desktop.ViewModels;

public sealed partial class SetupWizardViewModel : ObservableObject
{
    /// <summary>
    /// Every read and write in the create command goes through this context, and all changes are
    /// persisted by one SaveChangesAsync inside the transaction.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IAppWindowService _windowService;
    /// <summary>
    /// Its LanguageChanged event triggers a full label refresh, and CurrentLanguage decides the
    /// short language badge.
    /// </summary>
    private readonly ILanguageService _languageService;
    private readonly IUpdateService _updateService;
    /// <summary>
    /// Receives the new admin's identity and permission keys once setup commits, so the main window
    /// opens already signed in.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// These five switches are the ones the business-type presets vary; the constructor's call to
    /// ApplyBusinessPreset gives them their starting values.
    /// </summary>
    [ObservableProperty]
    private bool enableExpiryDateTracking;

    [ObservableProperty]
    private bool enableSerialWarrantyTracking;

    [ObservableProperty]
    private bool enableMultipleGodowns;

    [ObservableProperty]
    private bool enableFractionalQuantities;

    [ObservableProperty]
    private bool enableB2BWholesaleBilling;

    /// <summary>
    /// True while the create command runs; the command returns at once if it is already set, so a
    /// second click cannot start a parallel setup.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Set from the update service's UpdateReady event; nothing in this class clears it.
    /// </summary>
    [ObservableProperty]
    private bool isUpdateReady;

    /// <summary>
    /// Display strings offered for the business type; ApplyBusinessPreset matches them exactly, so
    /// renaming one here without changing the switch leaves that type with only the base defaults,
    /// as Custom gets.
    /// </summary>
    public ObservableCollection<string> BusinessTypeOptions { get; } = new(new[]
    {
        "Pharmacy",
        "Supermarket",
        "Electronics",
        "Sanitary & Hardware",
        "Warehouse / Wholesale",
        "Custom"
    });

    [ObservableProperty] private string businessName = "";
    [ObservableProperty] private string ownerName = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string address = "";
    /// <summary>
    /// The field initializer does not raise the change hook, so the constructor applies this preset
    /// explicitly.
    /// </summary>
    [ObservableProperty] private string selectedBusinessType = "Pharmacy";
    /// <summary>
    /// Username is trimmed both when validated and when saved, so leading or trailing spaces never
    /// reach the database.
    /// </summary>
    [ObservableProperty] private string username = "admin";
    /// <summary>
    /// Held in plain text only until setup succeeds; both password fields are then blanked.
    /// </summary>
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string confirmPassword = "";

    /// <summary>
    /// These four start enabled, and every preset, Custom included, puts them back to true, so a
    /// user's change to them is lost whenever the business type changes.
    /// </summary>
    [ObservableProperty] private bool enableAccounting = true;
    [ObservableProperty] private bool enableThermalPrinting = true;
    [ObservableProperty] private bool enableA4InvoicePrinting = true;
    [ObservableProperty] private bool enableMobileBankingPayments = true;

    [ObservableProperty]
    private string errorMessage = "";

    [ObservableProperty]
    private string statusMessage = "";

    public SetupWizardViewModel(
        AppDbContext db,
        IPasswordHasher passwordHasher,
        IAppWindowService windowService,
        ILanguageService languageService,
        IUpdateService updateService,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _passwordHasher = passwordHasher;
        _windowService = windowService;
        _languageService = languageService;
        _updateService = updateService;
        _currentUserService = currentUserService;

        // The handlers only raise notifications or set a flag, and they stay subscribed for as
        // long as the services hold them.
        _languageService.LanguageChanged += (_, _) => RefreshLabels();
        _updateService.UpdateReady += (_, _) => IsUpdateReady = true;

        // Seed initial feature toggles from the default business type
        ApplyBusinessPreset(SelectedBusinessType);
    }

    /// <summary>
    /// Each label is computed on read through Tr.Get, so it shows the current language only after a
    /// property-changed notification makes the view read it again.
    /// </summary>
    public string SetupTitle => Tr.Get("Business Setup");
    public string BusinessProfileLabel => Tr.Get("Business Profile");
    public string SuperAdminLabel => Tr.Get("Super Admin");
    public string FeatureTogglesLabel => Tr.Get("Feature Toggles");
    public string SetupSubtitle => Tr.Get("Configure the company profile, Super Admin account, and active business modules for a licensed ZaldaNia BD installation.");
    public string HintBusinessName => Tr.Get("Business name");
    public string HintOwnerName => Tr.Get("Owner name");
    public string HintPhone => Tr.Get("Phone");
    public string HintBusinessType => Tr.Get("Business type");
    public string HintAddress => Tr.Get("Address");
    public string HintUsername => Tr.Get("Username");
    public string HintPassword => Tr.Get("Password");
    public string HintConfirmPassword => Tr.Get("Confirm password");
    public string BtnCreateAdmin => Tr.Get("Create Super Admin");

    /// <summary>
    /// Not passed through Tr.Get: it shows a short Bangla label for any language other than
    /// English, and EN otherwise.
    /// </summary>
    public string CurrentLanguageLabel => _languageService.CurrentLanguage != AppLanguage.English ? "বাং" : "EN";
    public string LanguageSelectionLabel => Tr.Get("Choose software language");
    public string EnglishLanguageLabel => Tr.Get("English");
    public string BanglaLanguageLabel => Tr.Get("Bangla");

    public string ExpiryDateTrackingLabel => Tr.Get("Expiry Date Tracking");
    public string SerialWarrantyTrackingLabel => Tr.Get("Serial & Warranty Tracking");
    public string MultipleGodownsLabel => Tr.Get("Multiple Godowns");
    public string FractionalQuantitiesLabel => Tr.Get("Fractional Quantities");
    public string B2BWholesaleBillingLabel => Tr.Get("B2B Wholesale Billing");
    public string AccountingLedgerLabel => Tr.Get("Accounting Ledger");
    public string ThermalPrintingLabel => Tr.Get("Thermal Printing");
    public string A4InvoicePrintingLabel => Tr.Get("A4 Invoice Printing");
    public string MobileBankingPaymentsLabel => Tr.Get("Mobile Banking Payments");
    public string RestartToUpdateLabel => Tr.Get("Restart to Update");

    private void RefreshLabels()
    {
        // An empty property name tells bindings that every property may have changed, which
        // re-reads all translated labels at once instead of naming each one.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// HasError and HasStatus are computed, so the message change hooks below must raise their
    /// notifications for the view to update.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// The generated hook runs after the value changes, so picking a type overwrites any switches
    /// the user set by hand.
    /// </summary>
    partial void OnSelectedBusinessTypeChanged(string value)
    {
        ApplyBusinessPreset(value);
    }

    partial void OnErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    partial void OnStatusMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasStatus));
    }

    [RelayCommand]
    private void SetEnglishLanguage()
    {
        _languageService.SetLanguage(AppLanguage.English);
    }

    [RelayCommand]
    private void SetBanglaLanguage()
    {
        _languageService.SetLanguage(AppLanguage.Bangla);
    }

    [RelayCommand]
    private async Task ApplyUpdateAndRestart(CancellationToken cancellationToken)
    {
        await _updateService.ApplyDownloadedUpdateAndRestartAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task CreateSuperAdminAsync()
    {
        // Guards against re-entry while a previous run is still saving.
        if (IsBusy) return;

        ErrorMessage = "";
        StatusMessage = "";

        // Validation runs before IsBusy is set, so a failing check leaves the form editable and
        // touches no database state.
        var validationError = Validate();
        if (validationError is not null)
        {
            ErrorMessage = validationError;
            return;
        }

        IsBusy = true;

        try
        {
            // Refuses to run once any user account exists, so the wizard cannot create a second
            // super admin on a database that is already set up.
            if (await _db.UserAccounts.AnyAsync())
            {
                ErrorMessage = Tr.Get("Setup has already been completed on this database.");
                return;
            }

            // Disposing the transaction without a commit rolls it back, so an exception thrown
            // before CommitAsync leaves nothing half written.
            await using var transaction = await _db.Database.BeginTransactionAsync();

            StatusMessage = Tr.Get("Creating system administrator...");

            // Upsert BusinessProfile
            var businessProfile = await _db.BusinessProfiles.FirstOrDefaultAsync();
            // Only the first profile row is reused; when none exists, a new one is created and is
            // added only after its fields are filled.
            var isNewProfile = false;
            if (businessProfile is null)
            {
                businessProfile = new BusinessProfile();
                isNewProfile = true;
            }

            businessProfile.BusinessName = BusinessName.Trim();
            businessProfile.BusinessType = SelectedBusinessType;
            businessProfile.OwnerName = OwnerName.Trim();
            // A blank phone or address is stored as null rather than as an empty string.
            businessProfile.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
            businessProfile.Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
            // Fixed setup metadata is serialized as JSON and rewritten whole on each run,
            // replacing any earlier options for the profile.
            businessProfile.OptionsJson = JsonSerializer.Serialize(new
            {
                SetupMode = "setup-wizard",
                Currency = "BD",
                Product = "TORRENEX",
                Brand = "ZaldaNia BD",
                Website = "https://vendor.example/",
                Developer = "Sample Developer",
                Portfolio = "https://developer.vendor.example/"
            });

            if (isNewProfile)
            {
                _db.BusinessProfiles.Add(businessProfile);
            }

            // Upsert UserAccount
            var adminUser = await _db.UserAccounts
                .Include(x => x.UserRoles)
                .AsSplitQuery()
                .FirstOrDefaultAsync(x => x.Username == Username.Trim());

            // Because the command already returned if any account existed, this lookup is expected
            // to find none, and a new account is created.
            var isNewUser = false;
            if (adminUser is null)
            {
                adminUser = new UserAccount
                {
                    Username = Username.Trim()
                };
                isNewUser = true;
            }

            // The hasher supplies the hash, salt, algorithm name and iteration count together; all
            // four are stored so the password can later be checked with the same parameters.
            var hash = _passwordHasher.HashPassword(Password);
            adminUser.DisplayName = OwnerName.Trim();
            adminUser.PasswordHash = hash.Hash;
            adminUser.PasswordSalt = hash.Salt;
            adminUser.PasswordAlgorithm = hash.Algorithm;
            adminUser.PasswordIterations = hash.Iterations;
            adminUser.IsSuperAdmin = true;
            adminUser.IsActive = true;

            if (isNewUser)
            {
                _db.UserAccounts.Add(adminUser);
            }

            // Seed Permissions and Super Admin Role
            var permissions = await _db.Permissions.AsNoTracking().ToListAsync();
            
            // Permissions are read without tracking because only their keys are needed; the role
            // is loaded with its permission entries so that missing ones can be found.
            var superAdminRole = await _db.Roles
                .Include(x => x.Permissions)
                .AsSplitQuery()
                .FirstOrDefaultAsync(x => x.Name == "Super Admin");
                
            if (superAdminRole is null)
            {
                superAdminRole = new Role { Name = "Super Admin" };
                _db.Roles.Add(superAdminRole);
            }
            
            superAdminRole.Description = "Unrestricted first-launch administrator role.";

            // Keys the role already holds are skipped, so a rerun adds only what is absent; for
            // example, a role holding 40 of 42 stored keys gains exactly the 2 missing ones, each
            // as Allow.
            var existing = superAdminRole.Permissions.Select(p => p.PermissionKey).ToHashSet();
            foreach (var permission in permissions)
            {
                if (!existing.Contains(permission.Key))
                {
                    superAdminRole.Permissions.Add(new RolePermission
                    {
                        PermissionKey = permission.Key,
                        Effect = PermissionEffect.Allow
                    });
                }
            }

            // The user is linked to the role only if no such link exists, which keeps a rerun from
            // adding a duplicate user-role row.
            if (!adminUser.UserRoles.Any(ur => ur.RoleId == superAdminRole.Id))
            {
                adminUser.UserRoles.Add(new UserRole
                {
                    UserAccount = adminUser,
                    Role = superAdminRole
                });
            }

            // Feature Toggles
            await UpsertFeatureFlagsAsync();

            // Write AuditLogs
            _db.AuditLogs.Add(new AuditLog
            {
                OccurredAtUtc = DateTime.UtcNow,
                UserAccountId = adminUser.Id,
                ActionKey = "setup.super_admin.created",
                EntityName = "UserAccount",
                EntityId = adminUser.Id.ToString(),
                Outcome = "Success",
                MetadataJson = JsonSerializer.Serialize(new
                {
                    businessProfile.BusinessName,
                    businessProfile.BusinessType,
                    Features = BuildFeatureSelection()
                })
            });

            // Save and commit are wrapped separately so that a concurrency conflict gets its own
            // message instead of the generic error below.
            try
            {
                await _db.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                ErrorMessage = Tr.Get("A database synchronization conflict occurred. Please restart the application to finalize setup.");
                return;
            }

            // The session receives every stored permission key, matching what the role was just
            // granted.
            _currentUserService.SetCurrentUser(
                adminUser.Id,
                string.IsNullOrWhiteSpace(adminUser.DisplayName) ? adminUser.Username : adminUser.DisplayName,
                new[] { "Super Admin" },
                permissions.Select(x => x.Key),
                isSuperAdmin: true);

            // The passwords are cleared only after the commit, so on any earlier failure the user
            // can retry without retyping them.
            Password = "";
            ConfirmPassword = "";
            StatusMessage = Tr.Get("Setup complete.");

            // Demo data seeding; a failure here does not abort setup
            try
            {
                // Seeding happens after the commit and outside the transaction, so a seeding
                // failure is only logged, and the committed admin, profile and flags stay in
                // place.
                StatusMessage = Tr.Get("Seeding demo data for {0}...", SelectedBusinessType);
                await DemoDataSeeder.SeedIndustryDataAsync(_db, SelectedBusinessType);
            }
            catch (Exception seedEx)
            {
                Serilog.Log.Warning(seedEx, "Demo data seeding failed, but setup will continue.");
            }

            _windowService.ShowMainWindowAndCloseSetup();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Setup wizard failed during Super Admin creation");
            // Any other failure shows the exception's own message, and the transaction is disposed
            // without a commit on the way out.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Loads all existing flags once and matches each of the nine selected keys against that list.
    /// A match has its IsEnabled updated; a missing key is added as a new flag with empty options.
    /// Flags whose keys are not in the selection are left untouched. Nothing is saved here, because
    /// the caller's SaveChangesAsync persists the changes.
    /// </summary>
    private async Task UpsertFeatureFlagsAsync()
    {
        var selections = BuildFeatureSelection();
        var existingFlags = await _db.FeatureFlags.ToListAsync();

        foreach (var item in selections)
        {
            var existing = existingFlags.FirstOrDefault(x => x.Key == item.Key);
            if (existing is null)
            {
                _db.FeatureFlags.Add(new FeatureFlag
                {
                    Key = item.Key,
                    IsEnabled = item.Value,
                    OptionsJson = "{}"
                });
                continue;
            }

            existing.IsEnabled = item.Value;
        }
    }

    /// <summary>
    /// Single source for the nine feature keys and their current switch values, used both to upsert
    /// the flags and to record the choice in the audit metadata.
    /// </summary>
    private Dictionary<FeatureKey, bool> BuildFeatureSelection()
    {
        return new Dictionary<FeatureKey, bool>
        {
            [FeatureKey.ExpiryDateTracking] = EnableExpiryDateTracking,
            [FeatureKey.SerialWarrantyTracking] = EnableSerialWarrantyTracking,
            [FeatureKey.MultipleGodowns] = EnableMultipleGodowns,
            [FeatureKey.FractionalQuantities] = EnableFractionalQuantities,
            [FeatureKey.B2BWholesaleBilling] = EnableB2BWholesaleBilling,
            [FeatureKey.Accounting] = EnableAccounting,
            [FeatureKey.ThermalPrinting] = EnableThermalPrinting,
            [FeatureKey.A4InvoicePrinting] = EnableA4InvoicePrinting,
            [FeatureKey.MobileBankingPayments] = EnableMobileBankingPayments
        };
    }

    /// <summary>
    /// Returns the translated message of the first rule that fails, or null when all pass; the
    /// checks run in form order so the user sees the earliest problem first.
    /// </summary>
    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(BusinessName)) return Tr.Get("Business name is required.");
        if (string.IsNullOrWhiteSpace(OwnerName)) return Tr.Get("Owner name is required.");
        // Length is measured after trimming, so "  ab " fails with only two characters.
        if (string.IsNullOrWhiteSpace(Username) || Username.Trim().Length < 3) return Tr.Get("Username must be at least 3 characters.");
        if (!IsStrongPassword(Password)) return Tr.Get("Password must be at least 10 characters and include upper case, lower case, number, and symbol.");
        // The ordinal comparison counts case, so Abcdefgh1! and abcdefgh1! do not match.
        if (!string.Equals(Password, ConfirmPassword, StringComparison.Ordinal)) return Tr.Get("Password confirmation does not match.");
        return null;
    }

    /// <summary>
    /// Requires ten or more characters with at least one upper-case letter, one lower-case letter,
    /// one digit, and one character that is neither a letter nor a digit; a space counts as that
    /// last kind. For example, Abcdefgh1! passes, while Abcdefghij1 fails for lacking a symbol.
    /// </summary>
    private static bool IsStrongPassword(string value)
    {
        return value.Length >= 10
               && value.Any(char.IsUpper)
               && value.Any(char.IsLower)
               && value.Any(char.IsDigit)
               && value.Any(c => !char.IsLetterOrDigit(c));
    }

    /// <summary>
    /// Resets all nine switches to base values and then turns on the extras for the type; an
    /// unmatched type such as Custom keeps just the base. Each case restates all five type-specific
    /// switches, even where they repeat the base.
    /// </summary>
    private void ApplyBusinessPreset(string businessType)
    {
        // Base default state
        EnableExpiryDateTracking = false;
        EnableSerialWarrantyTracking = false;
        EnableMultipleGodowns = false;
        EnableFractionalQuantities = false;
        EnableB2BWholesaleBilling = false;
        
        // Retain baseline operational values
        EnableAccounting = true;
        EnableThermalPrinting = true;
        EnableA4InvoicePrinting = true;
        EnableMobileBankingPayments = true;

        // Matching is exact and case-sensitive; for example, Supermarket ends with expiry tracking
        // and fractional quantities on and the other three type switches off.
        switch (businessType)
        {
            case "Pharmacy":
                EnableExpiryDateTracking = true;
                EnableSerialWarrantyTracking = false;
                EnableMultipleGodowns = false;
                EnableFractionalQuantities = false;
                EnableB2BWholesaleBilling = false;
                break;

            case "Supermarket":
                EnableExpiryDateTracking = true;
                EnableSerialWarrantyTracking = false;
                EnableMultipleGodowns = false;
                EnableFractionalQuantities = true;
                EnableB2BWholesaleBilling = false;
                break;

            case "Electronics":
                EnableExpiryDateTracking = false;
                EnableSerialWarrantyTracking = true;
                EnableMultipleGodowns = false;
                EnableFractionalQuantities = false;
                EnableB2BWholesaleBilling = true;
                break;

            case "Sanitary & Hardware":
                EnableExpiryDateTracking = false;
                EnableSerialWarrantyTracking = false;
                EnableMultipleGodowns = true;
                EnableFractionalQuantities = true;
                EnableB2BWholesaleBilling = true;
                break;

            // Warehouse / Wholesale sets the same switches as Sanitary & Hardware.
            case "Warehouse / Wholesale":
                EnableExpiryDateTracking = false;
                EnableSerialWarrantyTracking = false;
                EnableMultipleGodowns = true;
                EnableFractionalQuantities = true;
                EnableB2BWholesaleBilling = true;
                break;
        }
    }
}
