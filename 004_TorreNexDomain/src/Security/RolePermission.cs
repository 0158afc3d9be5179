/*
 * Gives a role an allow or deny on a permission key, matched by the key text rather than a
 * Permission id.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Security;

public class RolePermission : AuditableEntity
{
    public Guid RoleId { get; set; }

    public string PermissionKey { get; set; } = string.Empty;

    public PermissionEffect Effect { get; set; }
}
