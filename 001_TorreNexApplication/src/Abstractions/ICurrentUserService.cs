/*
 * Holds the signed-in user's id, display name, roles, permissions and super-admin flag;
 * SetCurrentUser fills this state, Clear resets it, and the other members read it.
 */
namespace TorreNex.Application.Abstractions;

public interface ICurrentUserService
{
    Guid? UserId { get; }
    string DisplayName { get; }
    bool IsSuperAdmin { get; }
    IReadOnlyCollection<string> Roles { get; }
    IReadOnlyCollection<string> Permissions { get; }

    bool IsInRole(string roleName);
    bool HasPermission(string permissionKey);

    void SetCurrentUser(Guid userId, string displayName, IEnumerable<string>? roles = null, IEnumerable<string>? permissions = null, bool isSuperAdmin = false);
    void Clear();
}
