/*
 * Join row linking one user account to one role; both navigations are declared non-null.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Security;

public class UserRole : AuditableEntity
{
    public Guid UserAccountId { get; set; }

    public UserAccount UserAccount { get; set; } = null!;

    public Guid RoleId { get; set; }

    public Role Role { get; set; } = null!;
}
