/*
 * A permission key split into module and action, with a description and a flag marking it
 * dangerous.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Security;

public class Permission : AuditableEntity
{
    public string Key { get; set; } = string.Empty;

    public string Module { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool IsDangerous { get; set; }
}
