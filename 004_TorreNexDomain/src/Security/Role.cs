/*
 * A named role holding the RolePermission grants that users receive through UserRole rows.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Security;

public class Role : AuditableEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public ICollection<RolePermission> Permissions { get; set; } = new List<RolePermission>();
}
