/*
 * Backs an admin page for user accounts, roles and role permissions, and keeps every change in the
 * database paired with an audit log entry. Each operation first checks CanManageUsers, then opens
 * its own short-lived DbContext from the factory, saves, and reloads the affected lists. Database
 * reads can run off the UI thread, and list changes are marshalled back through the dispatcher
 * service. Choosing a role to edit starts a background permission load; a cancellation source and
 * a one-slot semaphore make sure only the latest choice fills RolePermissions. Reloading roles
 * sets the role being edited again, which in turn reloads its permissions.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using TorreNex.Domain.Security;
using TorreNex.Infrastructure.Persistence;

namespace TorreNex.Desktop.ViewModels.Admin;

public sealed partial class UserManagementViewModel : ObservableObject, IWorkspacePage
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILanguageService _languageService;
    private readonly IDispatcherService _dispatcherService;
    /// <summary>
    /// Has one slot, so at most one permission load runs at a time; each load has to acquire it in
    /// OnSelectedRoleToEditChanged before it queries.
    /// </summary>
    private readonly SemaphoreSlim _permissionSemaphore = new(1, 1);
    /// <summary>
    /// Belongs to the most recent role-to-edit choice; it is replaced on every change, and the
    /// previous one is cancelled so its load stops or never starts.
    /// </summary>
    private CancellationTokenSource? _permissionCts;

    public ObservableCollection<UserAccountViewModel> Users { get; } = new();
    public ObservableCollection<string> AvailableRoles { get; } = new();
    public ObservableCollection<RoleEditorViewModel> Roles { get; } = new();
    public ObservableCollection<PermissionSelectionViewModel> RolePermissions { get; } = new();

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private UserAccountViewModel? selectedUser;
    [ObservableProperty] private RoleEditorViewModel? selectedRoleToEdit;
    [ObservableProperty] private string newUsername = "";
    [ObservableProperty] private string newDisplayName = "";
    [ObservableProperty] private string newPassword = "";
    /// <summary>
    /// Default role offered for new users; LoadRolesAsync replaces it when no loaded role has this
    /// exact name.
    /// </summary>
    [ObservableProperty] private string selectedRole = "Cashier";
    [ObservableProperty] private string newRoleName = "";
    [ObservableProperty] private string newRoleDescription = "";
    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private string errorMessage = "";

    public UserManagementViewModel(
        IDbContextFactory<AppDbContext> dbFactory,
        IPasswordHasher passwordHasher,
        ICurrentUserService currentUserService,
        ILanguageService languageService,
        IDispatcherService dispatcherService)
    {
        _dbFactory = dbFactory;
        _passwordHasher = passwordHasher;
        _currentUserService = currentUserService;
        _languageService = languageService;
        _dispatcherService = dispatcherService;

        // An empty property name tells WPF bindings that every property changed, so Title,
        // Subtitle, Labels and the display texts are all read again in the new language.
        _languageService.LanguageChanged += (_, _) => OnPropertyChanged(string.Empty);

        // Each collection gets its own lock object, so WPF bindings accept change notifications
        // for these collections even when they are raised away from the UI thread, as the
        // background permission load can do.
        BindingOperations.EnableCollectionSynchronization(Users, new object());
        BindingOperations.EnableCollectionSynchronization(Roles, new object());
        BindingOperations.EnableCollectionSynchronization(AvailableRoles, new object());
        BindingOperations.EnableCollectionSynchronization(RolePermissions, new object());
    }

    public string Title => _languageService.Translate("User Management");
    public string Subtitle => _languageService.Translate("User Management subtitle");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();

    /// <summary>
    /// Shows the selected user's name through a translated format string, or a prompt when nobody
    /// is selected; OnSelectedUserChanged raises its change.
    /// </summary>
    public string SelectedUserDisplayText =>
        SelectedUser is not null ? string.Format(_languageService.Translate("Selected user: {0}"), SelectedUser.Username) : _languageService.Translate("Select a user");

    public string SelectedRoleToEditName => SelectedRoleToEdit?.Name ?? _languageService.Translate("Select a role");

    /// <summary>
    /// Any one of the four checks is enough, e.g. a user in role "Admin" with no "users.manage"
    /// permission still passes; every command checks it again before doing any work.
    /// </summary>
    public bool CanManageUsers =>
        _currentUserService.IsSuperAdmin ||
        _currentUserService.HasPermission("users.manage") ||
        _currentUserService.IsInRole("Owner") ||
        _currentUserService.IsInRole("Admin");

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Roles load before users, so SelectedRole and the role picker are filled before the user list
    /// appears; without permission only an error is shown and nothing loads.
    /// </summary>
    public async Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!CanManageUsers)
        {
            ErrorMessage = _languageService.Translate("You do not have permission to manage users and roles.");
            return;
        }

        await LoadRolesAsync(cancellationToken);
        await LoadUsersAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task LoadUsersAsync(CancellationToken cancellationToken = default)
    {
        if (!CanManageUsers) return;
        IsLoading = true;
        // Clears the list before the query, so a failed or cancelled query leaves the list empty
        // instead of stale.
        await _dispatcherService.InvokeAsync(() => Users.Clear());
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // Read-only query sorted by username; the user-role links and their roles come from
            // separate split SQL queries rather than one joined row set.
            var users = await db.UserAccounts.AsNoTracking().Include(x => x.UserRoles).ThenInclude(x => x.Role).AsSplitQuery().OrderBy(x => x.Username).ToListAsync(cancellationToken);

            await _dispatcherService.InvokeAsync(() =>
            {
                foreach (var user in users) Users.Add(new UserAccountViewModel(user));
            });
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadRolesAsync(CancellationToken cancellationToken = default)
    {
        if (!CanManageUsers) return;
        await _dispatcherService.InvokeAsync(() =>
        {
            Roles.Clear();
            AvailableRoles.Clear();
        });

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Roles sorted by name are projected straight into editor view models, and a null
        // description becomes an empty string.
        var roles = await db.Roles.AsNoTracking().OrderBy(x => x.Name).Select(x => new RoleEditorViewModel(x.Id, x.Name, x.Description ?? "")).ToListAsync(cancellationToken);

        await _dispatcherService.InvokeAsync(() =>
        {
            foreach (var role in roles)
            {
                Roles.Add(role);
                AvailableRoles.Add(role.Name);
            }
            // Contains is case-sensitive, and the fallback is tried in order: any case of
            // "Cashier", then the first role, then an empty string. With roles Admin, cashier and
            // Owner and SelectedRole "Cashier", the check fails and "cashier" is chosen.
            if (!AvailableRoles.Contains(SelectedRole))
                SelectedRole = AvailableRoles.FirstOrDefault(x => x.Equals("Cashier", StringComparison.OrdinalIgnoreCase)) ?? AvailableRoles.FirstOrDefault() ?? "";
            // Setting this property starts a permission load through OnSelectedRoleToEditChanged,
            // so each reload of roles also refreshes RolePermissions for the matching role.
            SelectedRoleToEdit = Roles.FirstOrDefault(x => x.Name.Equals(SelectedRole, StringComparison.OrdinalIgnoreCase)) ?? Roles.FirstOrDefault();
        });
    }

    [RelayCommand]
    private async Task CreateUserAsync(CancellationToken cancellationToken)
    {
        ClearMessages();
        if (!CanManageUsers) { ErrorMessage = _languageService.Translate("You do not have permission to create users."); return; }

        // Only the username is trimmed; the password is checked and hashed exactly as typed.
        var username = NewUsername.Trim();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(NewPassword))
        {
            ErrorMessage = _languageService.Translate("Username and password are required.");
            return;
        }
        // Rejects short passwords before the strength check and shows the same message;
        // IsStrongPassword applies the full length and character-class rules.
        if (NewPassword.Length < 8)
        {
            ErrorMessage = _languageService.Translate("Password must be at least 10 characters and include upper case, lower case, number, and symbol.");
            return;
        }
        if (!IsStrongPassword(NewPassword))
        {
            ErrorMessage = _languageService.Translate("Password must be at least 10 characters and include upper case, lower case, number, and symbol.");
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedRole)) { ErrorMessage = _languageService.Translate("Select a role first."); return; }
        // The protected role is refused in any letter case, even when it shows up in the loaded
        // role list.
        if (SelectedRole.Equals("Super Admin", StringComparison.OrdinalIgnoreCase))
        {
            ErrorMessage = _languageService.Translate("The Super Admin role is protected and cannot be assigned from user management.");
            return;
        }

        try
        {
            IsLoading = true;
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // The username equality runs in the database, so whether names differing only in case
            // count as duplicates depends on the database comparison.
            if (await db.UserAccounts.AnyAsync(x => x.Username == username, cancellationToken)) { ErrorMessage = _languageService.Translate("Username already exists."); return; }
            // Looks up the role by its exact stored name; a role deleted since the list was loaded
            // gives the not-found message.
            var role = await db.Roles.FirstOrDefaultAsync(x => x.Name == SelectedRole, cancellationToken);
            if (role is null) { ErrorMessage = _languageService.Translate("Selected role was not found."); return; }

            // The hash, salt, algorithm and iteration count from the hasher are all stored on the
            // new account.
            var hash = _passwordHasher.HashPassword(NewPassword);
            var user = new UserAccount
            {
                Username = username, DisplayName = string.IsNullOrWhiteSpace(NewDisplayName) ? username : NewDisplayName.Trim(),
                PasswordHash = hash.Hash, PasswordSalt = hash.Salt, PasswordAlgorithm = hash.Algorithm, PasswordIterations = hash.Iterations, IsActive = true
            };
            // The link points at the new user through the navigation property, so EF fills in its
            // key when it saves.
            user.UserRoles.Add(new UserRole { UserAccount = user, RoleId = role.Id });
            db.UserAccounts.Add(user);
            db.AuditLogs.Add(new AuditLog
            {
                OccurredAtUtc = DateTime.UtcNow, UserAccountId = _currentUserService.UserId,
                ActionKey = "security.user.created", EntityName = "UserAccount", EntityId = user.Id.ToString(),
                Outcome = "Success", MetadataJson = JsonSerializer.Serialize(new { username, role = SelectedRole })
            });
            // One save writes the account, its role link and the audit entry together.
            await db.SaveChangesAsync(cancellationToken);

            // The input fields and password are cleared only after a successful save; on failure
            // they stay so the admin can correct them.
            NewUsername = ""; NewDisplayName = ""; NewPassword = ""; StatusMessage = _languageService.Translate("User created successfully.");
            await LoadUsersAsync(cancellationToken);
        }
        catch (Exception ex) { ErrorMessage = string.Format(_languageService.Translate("Failed to create user: {0}"), ex.Message); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task CreateRoleAsync(CancellationToken cancellationToken)
    {
        ClearMessages();
        if (!CanManageUsers) { ErrorMessage = _languageService.Translate("You do not have permission to create roles."); return; }

        var roleName = NewRoleName.Trim();
        if (string.IsNullOrWhiteSpace(roleName)) { ErrorMessage = _languageService.Translate("Role name is required."); return; }

        try
        {
            IsLoading = true;
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // All role names are fetched and compared in memory without regard to case, so "admin"
            // is refused when "Admin" already exists.
            var existing = await db.Roles.AsNoTracking().Select(x => x.Name).ToListAsync(cancellationToken);
            if (existing.Contains(roleName, StringComparer.OrdinalIgnoreCase)) { ErrorMessage = _languageService.Translate("A role with this name already exists."); return; }

            var role = new Role { Name = roleName, Description = string.IsNullOrWhiteSpace(NewRoleDescription) ? null : NewRoleDescription.Trim() };
            db.Roles.Add(role);
            db.AuditLogs.Add(new AuditLog
            {
                OccurredAtUtc = DateTime.UtcNow, UserAccountId = _currentUserService.UserId,
                ActionKey = "security.role.created", EntityName = "Role", EntityId = role.Id.ToString(),
                Outcome = "Success", MetadataJson = JsonSerializer.Serialize(new { role = roleName })
            });
            await db.SaveChangesAsync(cancellationToken);

            NewRoleName = ""; NewRoleDescription = ""; StatusMessage = _languageService.Translate("Role created. Select it and tick permissions to configure access.");
            await LoadRolesAsync(cancellationToken);
            // Overrides the selection made inside LoadRolesAsync so the new role is open for
            // editing; each of the two assignments starts a permission load, and the earlier one
            // is cancelled.
            SelectedRoleToEdit = Roles.FirstOrDefault(x => x.Id == role.Id);
        }
        catch (Exception ex) { ErrorMessage = string.Format(_languageService.Translate("Failed to create role: {0}"), ex.Message); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// The command is disabled through CanAssignSelectedRole, but every guard is checked again
    /// below because the state can change between enabling and running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAssignSelectedRole))]
    private async Task AssignSelectedRoleAsync(CancellationToken cancellationToken)
    {
        ClearMessages();
        if (!CanManageUsers) { ErrorMessage = _languageService.Translate("You do not have permission to assign roles."); return; }
        if (SelectedUser is null) { ErrorMessage = _languageService.Translate("Select a user first."); return; }
        if (SelectedUser.IsSuperAdmin) { ErrorMessage = _languageService.Translate("The Super Admin role is protected and cannot be changed here."); return; }
        if (string.IsNullOrWhiteSpace(SelectedRole)) { ErrorMessage = _languageService.Translate("Select a role first."); return; }
        if (SelectedRole.Equals("Super Admin", StringComparison.OrdinalIgnoreCase))
        {
            ErrorMessage = _languageService.Translate("The Super Admin role is protected and cannot be assigned from user management.");
            return;
        }

        try
        {
            IsLoading = true;
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // Loaded with tracking so its existing role links can be removed in the same context.
            var user = await db.UserAccounts.Include(x => x.UserRoles).AsSplitQuery().FirstOrDefaultAsync(x => x.Id == SelectedUser.Id, cancellationToken);
            if (user is null) { ErrorMessage = _languageService.Translate("Select a user first."); return; }
            var role = await db.Roles.FirstOrDefaultAsync(x => x.Name == SelectedRole, cancellationToken);
            if (role is null) { ErrorMessage = _languageService.Translate("Selected role was not found."); return; }

            // Every current role is dropped, so the user ends up with exactly one role; a user
            // holding Cashier and Owner who is given Manager keeps only Manager.
            db.UserRoles.RemoveRange(user.UserRoles);
            user.UserRoles.Add(new UserRole { UserAccountId = user.Id, RoleId = role.Id });
            db.AuditLogs.Add(new AuditLog
            {
                OccurredAtUtc = DateTime.UtcNow, UserAccountId = _currentUserService.UserId,
                ActionKey = "security.user.role.assigned", EntityName = "UserAccount", EntityId = user.Id.ToString(),
                Outcome = "Success", MetadataJson = JsonSerializer.Serialize(new { username = user.Username, role = role.Name })
            });
            await db.SaveChangesAsync(cancellationToken);

            StatusMessage = string.Format(_languageService.Translate("Role '{0}' assigned to {1}."), role.Name, user.Username);
            await LoadUsersAsync(cancellationToken);
        }
        catch (Exception ex) { ErrorMessage = string.Format(_languageService.Translate("Failed to assign role: {0}"), ex.Message); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task SaveRolePermissionsAsync(CancellationToken cancellationToken)
    {
        ClearMessages();
        if (!CanManageUsers) { ErrorMessage = _languageService.Translate("You do not have permission to edit role permissions."); return; }
        if (SelectedRoleToEdit is null) { ErrorMessage = _languageService.Translate("Select a role first."); return; }
        // Built-in roles are refused before any database work, so neither their description nor
        // their permissions can change here.
        if (SelectedRoleToEdit.IsBuiltIn) { ErrorMessage = _languageService.Translate("Built-in roles are protected. Create a custom role to customize permissions."); return; }

        try
        {
            IsLoading = true;
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            var role = await db.Roles.FirstOrDefaultAsync(x => x.Id == SelectedRoleToEdit.Id, cancellationToken);
            if (role is null) { ErrorMessage = _languageService.Translate("Role was not found."); return; }

            // The role is tracked, so this description change is written by the SaveChangesAsync
            // call inside the transaction below.
            role.Description = string.IsNullOrWhiteSpace(SelectedRoleToEdit.Description) ? null : SelectedRoleToEdit.Description.Trim();

            // ExecuteDeleteAsync runs its DELETE against the database at once. It is not queued in
            // the change tracker with the inserts below, which are written only by
            // SaveChangesAsync, so both run in one transaction: a failed save or a cancel rolls the
            // delete back and the role keeps its old permissions.
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            // Removes every permission row of the role, whatever its effect, before the ticked
            // ones are inserted again.
            await db.RolePermissions.Where(x => x.RoleId == SelectedRoleToEdit.Id).ExecuteDeleteAsync(cancellationToken);
            // Only ticked rows are written, each as an Allow; with 5 of 40 permissions ticked, the
            // role ends with exactly 5 rows.
            foreach (var item in RolePermissions.Where(x => x.IsAllowed))
                db.RolePermissions.Add(new RolePermission { RoleId = SelectedRoleToEdit.Id, PermissionKey = item.Key, Effect = PermissionEffect.Allow });

            db.AuditLogs.Add(new AuditLog
            {
                OccurredAtUtc = DateTime.UtcNow, UserAccountId = _currentUserService.UserId,
                ActionKey = "security.role.permissions.updated", EntityName = "Role", EntityId = SelectedRoleToEdit.Id.ToString(),
                Outcome = "Success", MetadataJson = JsonSerializer.Serialize(new { role = SelectedRoleToEdit.Name, allowedCount = RolePermissions.Count(x => x.IsAllowed) })
            });
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            StatusMessage = _languageService.Translate("Role permissions saved.");
            // The reload sets the role being edited again to the one matching SelectedRole, or the
            // first role, so the editor may move away from the role just saved.
            await LoadRolesAsync(cancellationToken);
        }
        catch (Exception ex) { ErrorMessage = string.Format(_languageService.Translate("Failed to save permissions: {0}"), ex.Message); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task ToggleBlockUserAsync(UserAccountViewModel? userVm)
    {
        ClearMessages();
        if (!CanManageUsers) { ErrorMessage = _languageService.Translate("You do not have permission to block or unblock users."); return; }

        userVm ??= SelectedUser;
        if (userVm is null) return;

        // Both guards apply only while the account is active, so a blocked Super Admin or a
        // blocked current user can still be unblocked.
        if (userVm.IsSuperAdmin && userVm.IsActive)
        {
            ErrorMessage = _languageService.Translate("The Super Admin account cannot be blocked.");
            return;
        }

        if (_currentUserService.UserId == userVm.Id && userVm.IsActive)
        {
            ErrorMessage = _languageService.Translate("You cannot block the account currently logged in.");
            return;
        }

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // The flip below uses the database value, not the view model's, so a row showing an
            // outdated state still toggles the stored one.
            var user = await db.UserAccounts.FindAsync(userVm.Id);
            // When the account no longer exists nothing is saved and no message is shown.
            if (user is not null)
            {
                user.IsActive = !user.IsActive;
                db.AuditLogs.Add(new AuditLog
                {
                    OccurredAtUtc = DateTime.UtcNow, UserAccountId = _currentUserService.UserId,
                    ActionKey = user.IsActive ? "security.user.unblocked" : "security.user.blocked", EntityName = "UserAccount", EntityId = user.Id.ToString(),
                    Outcome = "Success", MetadataJson = JsonSerializer.Serialize(new { username = user.Username })
                });
                await db.SaveChangesAsync();
                // Copies the saved state into the row so the list updates without a full reload.
                userVm.IsActive = user.IsActive;
                StatusMessage = user.IsActive ? _languageService.Translate("User unblocked.") : _languageService.Translate("User blocked.");
            }
        }
        catch (Exception ex) { ErrorMessage = string.Format(_languageService.Translate("Operation failed: {0}"), ex.Message); }
    }

    [RelayCommand]
    private async Task ResetPasswordAsync(UserAccountViewModel? userVm)
    {
        ClearMessages();
        if (!CanManageUsers) { ErrorMessage = _languageService.Translate("You do not have permission to reset passwords."); return; }

        userVm ??= SelectedUser;
        if (userVm is null) return;

        if (userVm.IsSuperAdmin)
        {
            ErrorMessage = _languageService.Translate("The Super Admin account is protected and its password cannot be reset here.");
            return;
        }

        // The temporary password is made before the database is opened; only its hash is stored.
        var newPassword = GenerateTemporaryPassword();
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var user = await db.UserAccounts.FindAsync(userVm.Id);
            if (user is not null)
            {
                var hashResult = _passwordHasher.HashPassword(newPassword);
                user.PasswordHash = hashResult.Hash;
                user.PasswordSalt = hashResult.Salt;
                user.PasswordAlgorithm = hashResult.Algorithm;
                user.PasswordIterations = hashResult.Iterations;
                // Resets the failed-login counter and removes any lockout end time along with the
                // new password.
                user.FailedLoginCount = 0;
                user.LockoutEndUtc = null;

                db.AuditLogs.Add(new AuditLog
                {
                    OccurredAtUtc = DateTime.UtcNow, UserAccountId = _currentUserService.UserId,
                    ActionKey = "security.user.password_reset", EntityName = "UserAccount", EntityId = user.Id.ToString(),
                    Outcome = "Success", MetadataJson = JsonSerializer.Serialize(new { username = user.Username })
                });
                await db.SaveChangesAsync();
                // The plain temporary password appears only in this status message, for the admin
                // to pass on.
                StatusMessage = string.Format(_languageService.Translate("Password for {0} reset to: {1}"), user.Username, newPassword);
            }
        }
        catch (Exception ex) { ErrorMessage = string.Format(_languageService.Translate("Failed to reset password: {0}"), ex.Message); }
    }

    /// <summary>
    /// Fills RolePermissions with every known permission and ticks those the role allows; an empty
    /// id leaves the list cleared.
    /// </summary>
    private async Task LoadRolePermissionsAsync(Guid roleId, CancellationToken cancellationToken = default)
    {
        await _dispatcherService.InvokeAsync(() => RolePermissions.Clear());
        if (roleId == Guid.Empty) return;

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            var allowed = await db.RolePermissions.AsNoTracking().Where(x => x.RoleId == roleId && x.Effect == PermissionEffect.Allow).Select(x => x.PermissionKey).ToListAsync(cancellationToken);
            // Keys are matched without regard to case, so an allowed key stored in different
            // letter case still ticks its permission.
            var allowedSet = new HashSet<string>(allowed, StringComparer.OrdinalIgnoreCase);
            // Sorted by module and then action, so related permissions appear together in the
            // checklist.
            var permissions = await db.Permissions.AsNoTracking().OrderBy(x => x.Module).ThenBy(x => x.Action).ToListAsync(cancellationToken);

            await _dispatcherService.InvokeAsync(() =>
            {
                foreach (var p in permissions) RolePermissions.Add(new PermissionSelectionViewModel(p, allowedSet.Contains(p.Key)));
            });
        }
        catch (OperationCanceledException)
        {
            // Expected when user switches the role dropdown rapidly — previous task was cancelled.
        }
        catch (Exception ex)
        {
            // Other failures are reported through ErrorMessage on the dispatcher, and the list
            // stays empty.
            await _dispatcherService.InvokeAsync(() => ErrorMessage = string.Format(_languageService.Translate("Failed to load role permissions: {0}"), ex.Message));
        }
    }

    private void ClearMessages() { ErrorMessage = ""; StatusMessage = ""; }

    private bool CanAssignSelectedRole() =>
        CanManageUsers && SelectedUser is not null && !SelectedUser.IsSuperAdmin && !string.IsNullOrWhiteSpace(SelectedRole);

    private static string GenerateTemporaryPassword()
    {
        // Nine random bytes encode to exactly 12 Base64 characters with no padding, and with the
        // four-character suffix the result is 16 characters long.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(9);
        // Changing '+' and '/' leaves only letters and digits, and the suffix "aA1!" adds a
        // lower-case letter, an upper-case letter, a digit and a symbol.
        return Convert.ToBase64String(bytes).Replace("+", "A").Replace("/", "b").TrimEnd('=') + "aA1!";
    }

    /// <summary>
    /// Needs at least 10 characters and one each of upper case, lower case, digit and
    /// non-letter-or-digit; "Abcdefgh1!" passes, "abcdefgh1!" fails for lack of an upper-case
    /// letter, and a space counts as a symbol.
    /// </summary>
    private static bool IsStrongPassword(string value) =>
        value.Length >= 10 &&
        value.Any(char.IsUpper) &&
        value.Any(char.IsLower) &&
        value.Any(char.IsDigit) &&
        value.Any(c => !char.IsLetterOrDigit(c));

    partial void OnSelectedUserChanged(UserAccountViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedUserDisplayText));
        // Selecting another user can enable or disable the assign command, because the Super Admin
        // check depends on the user.
        AssignSelectedRoleCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedRoleToEditChanged(RoleEditorViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedRoleToEditName));

        // Cancel any outstanding load — if user switched roles quickly, the previous
        // query is no longer relevant.
        _permissionCts?.Cancel();
        _permissionCts = new CancellationTokenSource();
        var token = _permissionCts.Token;

        // Fire-and-forget with CancellationToken.
        // Semaphore ensures only one query runs at a time: cancelled tasks skip it.
        _ = Task.Run(async () =>
        {
            bool acquired = false;
            try
            {
                // A task waiting here throws when a newer choice cancels it, and the flag set
                // below stays false.
                await _permissionSemaphore.WaitAsync(token);
                acquired = true;
                // Loads for the role captured at the time of the change; clearing the selection
                // passes Guid.Empty, which leaves the list empty.
                await LoadRolePermissionsAsync(value?.Id ?? Guid.Empty, token);
            }
            catch (OperationCanceledException)
            {
                // Expected: user switched to a different role before this load started/finished.
            }
            finally
            {
                // Releases the slot only if this task actually took it, so a task cancelled while
                // waiting does not free a slot held by another load.
                if (acquired) _permissionSemaphore.Release();
            }
        }, token);
    }

    /// <summary>
    /// A change of role can enable or disable the assign command, e.g. an empty role disables it.
    /// </summary>
    partial void OnSelectedRoleChanged(string value) => AssignSelectedRoleCommand.NotifyCanExecuteChanged();
    /// <summary>
    /// HasStatus and HasError are computed, so their change has to be raised by hand whenever the
    /// message they read changes.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
}
