/*
 * A login account whose password is kept as a hash, salt, algorithm name and iteration count, with
 * active and super-admin flags, a failed-login counter, an optional lockout end, and its roles and
 * per-user permission overrides.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Security;

public class UserAccount : AuditableEntity
{
    public string Username { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string PasswordHash { get; set; } = string.Empty;

    public string PasswordSalt { get; set; } = string.Empty;

    public string PasswordAlgorithm { get; set; } = string.Empty;

    public int PasswordIterations { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// AdministrationTests expects a super admin to pass every role and permission check without
    /// holding any roles or grants.
    /// </summary>
    public bool IsSuperAdmin { get; set; }

    public int FailedLoginCount { get; set; }

    public DateTime? LockoutEndUtc { get; set; }

    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();

    public ICollection<UserPermissionOverride> PermissionOverrides { get; set; } = new List<UserPermissionOverride>();
}
