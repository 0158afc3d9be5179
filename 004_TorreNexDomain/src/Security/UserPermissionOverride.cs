/*
 * A per-user allow or deny on one permission key, kept beside the grants the user gets from roles.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Security;

public class UserPermissionOverride : AuditableEntity
{
    public Guid UserAccountId { get; set; }

    public string PermissionKey { get; set; } = string.Empty;

    public PermissionEffect Effect { get; set; }
}
