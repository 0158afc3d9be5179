/*
 * Whether a role grant or a user override allows or denies a permission.
 */
namespace TorreNex.Domain.Security;

public enum PermissionEffect
{
    Allow,
    Deny
}
