/*
 * Drives the sign-in screen: LoginAsync looks up the typed username, checks the account's state
 * and password, keeps a failed-attempt lockout, and records an audit entry for every outcome after
 * the input check. It then starts a session and opens the main window. Labels are translated each
 * time they are read and re-announced when the language service raises LanguageChanged. IsBusy and
 * ErrorMessage report progress and failure to the bound view.
 */
using System.Text.Json;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Desktop.Services;
using TorreNex.Domain.Security;
using TorreNex.Infrastructure.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IUserSessionService _userSessionService;
    private readonly IAppWindowService _windowService;
    private readonly ILanguageService _languageService;
    /// <summary>
    /// Five wrong passwords in a row lock the account for 15 minutes, counted from the time of the
    /// failing attempt.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private const int MaxFailedLoginAttempts = 5;

    [ObservableProperty] private string username = string.Empty;
    [ObservableProperty] private string password = string.Empty;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private bool isBusy;

    public LoginViewModel(
        IDbContextFactory<AppDbContext> dbFactory,
        IPasswordHasher passwordHasher,
        IUserSessionService userSessionService,
        IAppWindowService windowService,
        ILanguageService languageService)
    {
        _dbFactory = dbFactory;
        _passwordHasher = passwordHasher;
        _userSessionService = userSessionService;
        _windowService = windowService;
        _languageService = languageService;
        // The label properties are computed, so raising change notifications makes bindings read
        // them again in the new language.
        _languageService.LanguageChanged += (_, _) => RefreshLocalizedLabels();
    }

    public string LoginTitle => Translate("Sign in to continue");
    public string UsernameHint => Translate("Username");
    public string PasswordHint => Translate("Password");
    public string LoginButtonLabel => Translate("LOGIN");
    public string ExitButtonLabel => Translate("Exit");
    public string LoginViewTitle => Translate("Login - TorreNex");

    private string Translate(string key) => _languageService.Translate(key);

    private void RefreshLocalizedLabels()
    {
        OnPropertyChanged(nameof(LoginTitle));
        OnPropertyChanged(nameof(UsernameHint));
        OnPropertyChanged(nameof(PasswordHint));
        OnPropertyChanged(nameof(LoginButtonLabel));
        OnPropertyChanged(nameof(ExitButtonLabel));
        OnPropertyChanged(nameof(LoginViewTitle));
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Input that is empty or only whitespace is rejected before any database access, and no
        // audit entry is written.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = Translate("Please enter both username and password.");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Only the username is trimmed; the same trimmed value is used for the lookup and the
            // audit records, while the password is checked exactly as typed.
            var username = Username.Trim();
            var user = await db.UserAccounts
                .Include(x => x.UserRoles)
                    .ThenInclude(x => x.Role)
                        .ThenInclude(x => x.Permissions)
                .Include(x => x.PermissionOverrides)
                .AsSplitQuery()
                .FirstOrDefaultAsync(x => x.Username == username);

            // An unknown user, an inactive account and a wrong password all show the same message,
            // so the screen does not reveal which case applied; only the audit reason tells them
            // apart.
            if (user is null)
            {
                AddLoginAudit(db, null, username, "Failed", "invalid-username");
                await db.SaveChangesAsync();
                ErrorMessage = Translate("Invalid username or password.");
                return;
            }

            if (!user.IsActive)
            {
                AddLoginAudit(db, user, username, "Failed", "inactive-account");
                await db.SaveChangesAsync();
                ErrorMessage = Translate("Invalid username or password.");
                return;
            }

            var now = DateTime.UtcNow;
            if (user.LockoutEndUtc.HasValue && user.LockoutEndUtc.Value > now)
            {
                AddLoginAudit(db, user, username, "Failed", "locked-out");
                await db.SaveChangesAsync();
                ErrorMessage = Translate("Account is temporarily locked. Please try again later.");
                return;
            }

            // An expired lock is cleared and the counter restarted, so the user gets a fresh five
            // attempts; this change is stored by whichever SaveChangesAsync runs next.
            if (user.LockoutEndUtc.HasValue && user.LockoutEndUtc.Value <= now)
            {
                user.LockoutEndUtc = null;
                user.FailedLoginCount = 0;
            }

            if (!_passwordHasher.VerifyPassword(Password, user.PasswordHash, user.PasswordSalt, user.PasswordIterations))
            {
                // Example: a count of 4 becomes 5, which reaches the limit, so LockoutEndUtc is
                // set to now plus 15 minutes and later attempts stop at the locked-out branch
                // until then.
                user.FailedLoginCount += 1;
                if (user.FailedLoginCount >= MaxFailedLoginAttempts)
                {
                    user.LockoutEndUtc = now.Add(LockoutDuration);
                }

                AddLoginAudit(db, user, username, "Failed", "invalid-password");
                await db.SaveChangesAsync();
                ErrorMessage = Translate("Invalid username or password.");
                return;
            }

            // The success audit is saved before the session starts, so if SignInAsync then returns
            // false, the log still shows a successful login.
            user.FailedLoginCount = 0;
            user.LockoutEndUtc = null;
            AddLoginAudit(db, user, username, "Success", "password-login");
            await db.SaveChangesAsync();

            var authenticated = await _userSessionService.SignInAsync(user.Id);
            if (!authenticated)
            {
                ErrorMessage = Translate("Login succeeded, but the local session could not be initialized.");
                return;
            }

            _windowService.ShowMainWindow();
        }
        catch (Exception ex)
        {
            // Any failure, including a failed save, shows the exception message; the finally block
            // clears IsBusy on every path after it was set.
            ErrorMessage = Translate("Login failed") + ": " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Only stages the entry in the context; the caller must call SaveChangesAsync. With no user,
    /// the record has no account id and EntityId falls back to the typed username.
    /// </summary>
    private static void AddLoginAudit(AppDbContext db, UserAccount? user, string username, string outcome, string reason)
    {
        db.AuditLogs.Add(new AuditLog
        {
            UserAccountId = user?.Id,
            ActionKey = outcome == "Success" ? "security.login.succeeded" : "security.login.failed",
            EntityName = nameof(UserAccount),
            EntityId = user?.Id.ToString() ?? username,
            Outcome = outcome,
            OccurredAtUtc = DateTime.UtcNow,
            MetadataJson = JsonSerializer.Serialize(new { username, reason })
        });
    }
}
