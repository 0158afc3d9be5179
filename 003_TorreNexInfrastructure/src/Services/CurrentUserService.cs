/*
 * Holds the current user's identity in memory and answers role and permission checks against it.
 * SetCurrentUser replaces all of this state at once and Clear resets it, so checks reflect
 * whichever ran last. A super-admin flag makes every check pass.
 */
using TorreNex.Application.Abstractions;

namespace TorreNex.Infrastructure.Services;

public sealed class CurrentUserService : ICurrentUserService
{
    private Guid? _userId;
    private string? _displayName;
    /// <summary>
    /// Case-insensitive, so "Cashier" and "cashier" are stored once and match each other.
    /// </summary>
    private readonly HashSet<string> _roles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _permissions = new(StringComparer.OrdinalIgnoreCase);
    private bool _isSuperAdmin;

    public Guid? UserId => _userId;
    public string? DisplayName => _displayName;
    public bool IsSuperAdmin => _isSuperAdmin;
    /// <summary>
    /// Returns the live set rather than a copy, so callers see later SetCurrentUser or Clear
    /// changes.
    /// </summary>
    public IReadOnlyCollection<string> Roles => _roles;
    public IReadOnlyCollection<string> Permissions => _permissions;

    /// <summary>
    /// The argument is not trimmed, so a stored "Admin" does not match " Admin ".
    /// </summary>
    public bool IsInRole(string roleName) => _isSuperAdmin || _roles.Contains(roleName);

    public bool HasPermission(string permissionKey) => _isSuperAdmin || _permissions.Contains(permissionKey);

    public void SetCurrentUser(
        Guid userId,
        string displayName,
        IEnumerable<string>? roles = null,
        IEnumerable<string>? permissions = null,
        bool isSuperAdmin = false)
    {
        _userId = userId;
        _displayName = displayName;
        _isSuperAdmin = isSuperAdmin;

        _roles.Clear();
        _permissions.Clear();

        // A null list counts as none; blank entries are skipped and the rest trimmed, so " Manager
        // " is stored as "Manager".
        foreach (var role in roles ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(role))
            {
                _roles.Add(role.Trim());
            }
        }

        foreach (var permission in permissions ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(permission))
            {
                _permissions.Add(permission.Trim());
            }
        }
    }

    public void Clear()
    {
        _userId = null;
        _displayName = null;
        _isSuperAdmin = false;
        _roles.Clear();
        _permissions.Clear();
    }
}
