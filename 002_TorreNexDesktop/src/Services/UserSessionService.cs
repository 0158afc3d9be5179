/*
 * Signs a user into the desktop app and remembers the sign-in between runs in an encrypted file
 * tied to the Windows user. SignInAsync and TryRestoreAsync both load the account with its roles,
 * role permissions and overrides, and reject missing or inactive accounts. They then push a
 * computed permission set into ICurrentUserService and rewrite the session file. The file holds a
 * JSON record protected with DPAPI in CurrentUser scope plus fixed entropy, stored as Base64 text.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Storage;
using TorreNex.Domain.Security;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorreNex.Desktop.Services;

public sealed class UserSessionService : IUserSessionService
{
    /// <summary>
    /// Passed to both Protect and Unprotect, and the two must match. Changing these bytes makes
    /// every saved session fail to decrypt, which TryReadSession treats as no session and clears.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZaldaNia BD::TORRENEX::LocalSession::v1");

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UserSessionService> _logger;

    public UserSessionService(
        IDbContextFactory<AppDbContext> dbFactory,
        ICurrentUserService currentUserService,
        ILogger<UserSessionService> logger)
    {
        _dbFactory = dbFactory;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Returns false without touching state when no session file can be read. When the file names
    /// an account that is missing or inactive, the session is also cleared so the next start does
    /// not try it again.
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken cancellationToken = default)
    {
        var session = TryReadSession();
        if (session is null)
        {
            return false;
        }

        var restored = await ApplyUserAsync(session.UserId, session.Username, cancellationToken);
        if (!restored)
        {
            Clear();
        }

        return restored;
    }

    /// <summary>
    /// A missing or inactive account returns false and leaves the current user and the session file
    /// as they were.
    /// </summary>
    public async Task<bool> SignInAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var user = await LoadUserAsync(db, userId, null, cancellationToken);
        if (user is null || !user.IsActive)
        {
            return false;
        }

        await ApplyUserAsync(db, user, cancellationToken);
        WriteSession(new LocalSessionRecord(user.Id, user.Username, DateTime.UtcNow, Guid.NewGuid().ToString("N")));
        return true;
    }

    public void Clear()
    {
        _currentUserService.Clear();
        foreach (var path in new[] { ProtectedSessionPath, LegacyProtectedSessionPath, LegacyPlainTextSessionPath })
        {
            // Each file is deleted on its own, so one locked file does not stop the others;
            // failures are only logged.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not delete local session file {Path}", path);
            }
        }
    }

    /// <summary>
    /// The stored username is used to find the account only when the stored id is Guid.Empty.
    /// Success rewrites the session file, which also moves a legacy session to the current path.
    /// </summary>
    private async Task<bool> ApplyUserAsync(Guid userId, string? username, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var user = await LoadUserAsync(db, userId, username, cancellationToken);
        if (user is null || !user.IsActive)
        {
            return false;
        }

        await ApplyUserAsync(db, user, cancellationToken);
        WriteSession(new LocalSessionRecord(user.Id, user.Username, DateTime.UtcNow, Guid.NewGuid().ToString("N")));
        return true;
    }

    /// <summary>
    /// AsSplitQuery loads the collection includes in separate SQL queries instead of one joined
    /// result whose rows multiply.
    /// </summary>
    private static async Task<UserAccount?> LoadUserAsync(AppDbContext db, Guid userId, string? username, CancellationToken cancellationToken)
    {
        var query = db.UserAccounts
            .Include(x => x.UserRoles)
                .ThenInclude(x => x.Role)
                    .ThenInclude(x => x!.Permissions)
            .Include(x => x.PermissionOverrides)
            .AsSplitQuery()
            .AsQueryable();

        if (userId != Guid.Empty)
        {
            return await query.FirstOrDefaultAsync(x => x.Id == userId, cancellationToken);
        }

        return await query.FirstOrDefaultAsync(x => x.Username == username, cancellationToken);
    }

    private async Task ApplyUserAsync(AppDbContext db, UserAccount user, CancellationToken cancellationToken)
    {
        var roles = user.UserRoles
            .Select(x => x.Role.Name)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var permissions = new HashSet<string>(
            user.UserRoles
                .SelectMany(x => x.Role.Permissions)
                .Where(x => x.Effect == PermissionEffect.Allow)
                .Select(x => x.PermissionKey),
            StringComparer.OrdinalIgnoreCase);

        // Overrides run after the role grants. An Allow adds a key even if no role grants it, and
        // any other effect removes it. For example, if a role grants "sales.view" and an override
        // denies it, the key is gone.
        foreach (var granted in user.PermissionOverrides)
        {
            if (granted.Effect == PermissionEffect.Allow)
            {
                permissions.Add(granted.PermissionKey);
            }
            else
            {
                permissions.Remove(granted.PermissionKey);
            }
        }

        // Super admins get every key in the Permissions table added last, so deny overrides cannot
        // take keys away from them.
        if (user.IsSuperAdmin)
        {
            var allPermissionKeys = await db.Permissions.AsNoTracking().Select(x => x.Key).ToListAsync(cancellationToken);
            foreach (var key in allPermissionKeys)
            {
                permissions.Add(key);
            }
        }

        _currentUserService.SetCurrentUser(
            user.Id,
            string.IsNullOrWhiteSpace(user.DisplayName) ? user.Username : user.DisplayName,
            roles,
            permissions,
            user.IsSuperAdmin);
    }

    private LocalSessionRecord? TryReadSession()
    {
        try
        {
            // The current path takes precedence over the legacy protected file, and only the first
            // file found is read.
            if (File.Exists(ProtectedSessionPath))
            {
                return ReadProtectedSession(ProtectedSessionPath);
            }

            if (File.Exists(LegacyProtectedSessionPath))
            {
                return ReadProtectedSession(LegacyProtectedSessionPath);
            }

            if (File.Exists(LegacyPlainTextSessionPath))
            {
                // A plain-text username proves no sign-in, as anyone can write it; it is dropped and
                // the user signs in with a password, which writes a protected session.
                TryDeleteLegacySessionFile(LegacyPlainTextSessionPath);
            }
        }
        catch (Exception ex)
        {
            // Any failure in reading, decoding, decrypting or parsing ends here, for example a
            // file written under another Windows account. Clearing deletes the unreadable file so
            // the next start does not fail the same way.
            _logger.LogWarning(ex, "Local session could not be restored; clearing session state.");
            Clear();
        }

        return null;
    }

    private static LocalSessionRecord? ReadProtectedSession(string path)
    {
        var encryptedBytes = Convert.FromBase64String(File.ReadAllText(path));
        var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.CurrentUser);
        var json = Encoding.UTF8.GetString(decryptedBytes);
        return JsonSerializer.Deserialize<LocalSessionRecord>(json);
    }

    private void WriteSession(LocalSessionRecord session)
    {
        AppStoragePaths.EnsureRootDirectory();
        var json = JsonSerializer.Serialize(session);
        var plainBytes = Encoding.UTF8.GetBytes(json);
        var encryptedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllText(ProtectedSessionPath, Convert.ToBase64String(encryptedBytes));
        // The legacy files are deleted only after the new file is written, so a failed write
        // leaves the old session in place.
        foreach (var legacyPath in new[] { LegacyProtectedSessionPath, LegacyPlainTextSessionPath })
        {
            TryDeleteLegacySessionFile(legacyPath);
        }
    }

    private void TryDeleteLegacySessionFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not delete migrated legacy session file {Path}", path);
        }
    }

    private sealed record LocalSessionRecord(Guid UserId, string Username, DateTime CreatedAtUtc, string SessionToken);

    private static string SessionDirectory => AppStoragePaths.RootDirectory;
    private static string ProtectedSessionPath => Path.Combine(SessionDirectory, "session.dat");
    private static string LegacyProtectedSessionPath => AppStoragePaths.GetLegacyPath("session.dat");
    private static string LegacyPlainTextSessionPath => AppStoragePaths.GetLegacyPath("session.json");
}
