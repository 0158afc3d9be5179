/*
 * Decides which workspaces and security actions the current user may reach. CanAccessWorkspace
 * looks up a fixed rule for each workspace key. A rule holds an optional feature flag, which must
 * be present and true in the supplied flags, and a list of permissions, any one of which is
 * enough. An empty list admits every user once the flag check passes. Unknown keys are always
 * denied.
 */
using System.Collections.Generic;
using System.Linq;
using TorreNex.Application.Abstractions;
using TorreNex.Domain.Configuration;

namespace TorreNex.Desktop.Security;

public static class WorkspaceAccessPolicy
{
    public const string DashboardView = "app.dashboard.view";
    public const string PosAccess = "pos.access";
    public const string PosDiscountApply = "pos.discount.apply";
    public const string SalesInvoiceCreate = "sales.invoice.create";
    public const string SalesInvoiceDelete = "sales.invoice.delete";
    public const string InventoryView = "inventory.view";
    public const string InventoryEdit = "inventory.edit";
    public const string InventoryDelete = "inventory.delete";
    public const string InventoryGodownsView = "inventory.godowns.view";
    public const string InventoryStockAdjust = "inventory.stock.adjust";
    public const string CustomersView = "customers.view";
    public const string CustomersManage = "customers.manage";
    public const string ReportsView = "reports.view";
    public const string AccountingView = "accounting.view";
    public const string AccountingPost = "accounting.post";
    public const string SettingsManage = "settings.manage";
    public const string UsersManage = "users.manage";
    public const string AuditView = "audit.view";

    /// <summary>
    /// Role names match case-insensitively; this set is read only by IsBuiltInRole.
    /// </summary>
    private static readonly HashSet<string> BuiltInRoleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Super Admin",
        "Owner",
        "Admin",
        "Manager",
        "Inventory Manager",
        "Cashier",
        "Auditor"
    };

    public static bool IsBuiltInRole(string roleName) =>
        BuiltInRoleNames.Contains(roleName);

    /// <summary>
    /// Any one of four conditions is enough; the Owner and Admin roles pass even without the
    /// users.manage permission.
    /// </summary>
    public static bool CanManageSecurity(ICurrentUserService currentUser)
    {
        return currentUser.IsSuperAdmin ||
               currentUser.HasPermission(UsersManage) ||
               currentUser.IsInRole("Owner") ||
               currentUser.IsInRole("Admin");
    }

    public static bool CanAccessWorkspace(
        string key,
        ICurrentUserService currentUser,
        IReadOnlyDictionary<FeatureKey, bool> flags)
    {
        ArgumentNullException.ThrowIfNull(currentUser);
        ArgumentNullException.ThrowIfNull(flags);

        // The key must match exactly; the switch compares case-sensitively, unlike the role-name
        // set.
        var rule = GetRule(key);
        if (rule is null)
        {
            return false;
        }

        // A flag missing from the dictionary counts as disabled; for example, "godowns" is denied
        // when MultipleGodowns is absent, whatever permissions the user holds.
        if (rule.RequiredFeature is { } feature && (!flags.TryGetValue(feature, out var enabled) || !enabled))
        {
            return false;
        }

        // Only one listed permission is needed, so a user holding just reports.view can open
        // "stock-intelligence".
        return rule.AnyPermission.Length == 0 || rule.AnyPermission.Any(currentUser.HasPermission);
    }

    /// <summary>
    /// A new rule object is built on every call; "profile" and "settings" carry no permissions and
    /// so are open to any user.
    /// </summary>
    private static WorkspaceRule? GetRule(string key) => key switch
    {
        "dashboard" => new WorkspaceRule(null, [DashboardView]),
        "pos" => new WorkspaceRule(null, [PosAccess]),
        "cashbox" => new WorkspaceRule(null, [PosAccess]),
        "inventory" => new WorkspaceRule(null, [InventoryView]),
        "stock-intelligence" => new WorkspaceRule(null, [InventoryView, ReportsView]),
        "product-editor" => new WorkspaceRule(null, [InventoryEdit]),
        "stock-entry" => new WorkspaceRule(null, [InventoryStockAdjust]),
        "godowns" => new WorkspaceRule(FeatureKey.MultipleGodowns, [InventoryGodownsView]),
        "expiry" => new WorkspaceRule(FeatureKey.ExpiryDateTracking, [InventoryView]),
        "serials" => new WorkspaceRule(FeatureKey.SerialWarrantyTracking, [InventoryView]),
        "b2b" => new WorkspaceRule(FeatureKey.B2BWholesaleBilling, [SalesInvoiceCreate]),
        "customers" => new WorkspaceRule(null, [CustomersView]),
        "reports" => new WorkspaceRule(null, [ReportsView]),
        "expenses" => new WorkspaceRule(FeatureKey.Accounting, [AccountingPost]),
        "accounting" => new WorkspaceRule(FeatureKey.Accounting, [AccountingView]),
        "database" => new WorkspaceRule(null, [SettingsManage]),
        "recycle-bin" => new WorkspaceRule(null, [SettingsManage]),
        "user-management" => new WorkspaceRule(null, [UsersManage]),
        "profile" => new WorkspaceRule(null, []),
        "settings" => new WorkspaceRule(null, []),
        _ => null
    };

    /// <summary>
    /// A null RequiredFeature means no feature flag is checked.
    /// </summary>
    private sealed record WorkspaceRule(FeatureKey? RequiredFeature, string[] AnyPermission);
}
