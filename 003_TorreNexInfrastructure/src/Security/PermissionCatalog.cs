/*
 * Holds the fixed set of permission records the application knows and inserts any that the
 * database lacks. Each entry has a key, module, action and description, and some are flagged as
 * dangerous. SeedAsync reads the keys already stored, queues only the catalog entries whose key is
 * absent, and saves once. Rows already stored are never updated, so a later change to a
 * description or flag here does not reach them.
 */
using TorreNex.Domain.Security;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Infrastructure.Security;

public static class PermissionCatalog
{
    /// <summary>
    /// Seeding identifies permissions by Key alone, so each key must be unique and stable. Renaming
    /// a key would leave the old row in place and insert a new one.
    /// </summary>
    public static IReadOnlyList<Permission> All { get; } =
    [
        new Permission { Key = "app.dashboard.view", Module = "Dashboard", Action = "View", Description = "View the dashboard." },
        new Permission { Key = "pos.access", Module = "POS", Action = "Access", Description = "Access the retail POS screen." },
        new Permission { Key = "pos.discount.apply", Module = "POS", Action = "ApplyDiscount", Description = "Apply checkout discounts." },
        new Permission { Key = "sales.invoice.create", Module = "Sales", Action = "CreateInvoice", Description = "Create sales invoices." },
        new Permission { Key = "sales.invoice.delete", Module = "Sales", Action = "DeleteInvoice", Description = "Delete or void invoices.", IsDangerous = true },
        new Permission { Key = "inventory.view", Module = "Inventory", Action = "View", Description = "View inventory." },
        new Permission { Key = "inventory.edit", Module = "Inventory", Action = "Edit", Description = "Create and edit inventory items." },
        new Permission { Key = "inventory.delete", Module = "Inventory", Action = "Delete", Description = "Delete inventory items.", IsDangerous = true },
        new Permission { Key = "inventory.godowns.view", Module = "Inventory", Action = "ViewGodowns", Description = "View godown and rack locations." },
        new Permission { Key = "inventory.stock.adjust", Module = "Inventory", Action = "AdjustStock", Description = "Perform stock adjustments.", IsDangerous = true },
        new Permission { Key = "customers.view", Module = "Customers", Action = "View", Description = "View customer credit and account statements." },
        new Permission { Key = "customers.manage", Module = "Customers", Action = "Manage", Description = "Update customer limits, payments, imports, and deletions.", IsDangerous = true },
        new Permission { Key = "reports.view", Module = "Reports", Action = "View", Description = "View reports." },
        new Permission { Key = "accounting.view", Module = "Accounting", Action = "View", Description = "View accounting ledgers." },
        new Permission { Key = "accounting.post", Module = "Accounting", Action = "PostJournal", Description = "Post journal entries.", IsDangerous = true },
        new Permission { Key = "settings.manage", Module = "Settings", Action = "Manage", Description = "Manage application settings." },
        new Permission { Key = "users.manage", Module = "Security", Action = "ManageUsers", Description = "Create users, roles, and permissions.", IsDangerous = true },
        new Permission { Key = "audit.view", Module = "Security", Action = "ViewAuditTrail", Description = "View offline audit trail." }
    ];

    public static async Task SeedAsync(AppDbContext db, CancellationToken cancellationToken = default)
    {
        // Only the keys are loaded, into a list, so the membership test below runs in memory with
        // case-sensitive string equality. A stored key that differs only in letter case therefore
        // counts as missing.
        var existing = await db.Permissions.Select(x => x.Key).ToListAsync(cancellationToken);
        foreach (var permission in All.Where(x => !existing.Contains(x.Key)))
        {
            // The catalog's own static Permission instances are handed to the context, not copies.
            db.Permissions.Add(permission);
        }

        // When nothing is missing, no rows are queued and the save has nothing to insert.
        // Otherwise every missing permission is inserted in this single save.
        await db.SaveChangesAsync(cancellationToken);
    }
}
