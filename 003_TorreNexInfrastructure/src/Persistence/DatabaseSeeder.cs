/*
 * Brings a SQLite database up to the shape and reference data the application expects, and is
 * meant to be re-run against an existing database. One public entry point runs a fixed sequence:
 * it patches the Customers schema with raw SQL, then seeds permissions, roles, default role
 * permissions, feature flags, units, categories, price tiers and system accounts. Each seeding
 * step reads the existing natural keys into memory, adds only the rows whose key is absent, and
 * saves through the shared AppDbContext. Rows that already exist are never updated or removed, so
 * edits made after the first run persist.
 */
using TorreNex.Domain.Accounting;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Domain.Parties;
using TorreNex.Domain.Security;
using TorreNex.Infrastructure.Accounting;
using TorreNex.Infrastructure.Security;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TorreNex.Infrastructure.Persistence;

public static class DatabaseSeeder
{
    /// <summary>
    /// The order matters: SeedDefaultRolePermissionsAsync reads Permissions and Roles from the
    /// database, so the permission catalog and the roles must already be saved by the two calls
    /// before it.
    /// </summary>
    public static async Task SeedStaticDataAsync(
        AppDbContext db,
        CancellationToken cancellationToken = default)
    {
        await EnsurePhase9CustomerSchemaAsync(db, cancellationToken);
        await PermissionCatalog.SeedAsync(db, cancellationToken);
        await SeedRolesAsync(db, cancellationToken);
        await SeedDefaultRolePermissionsAsync(db, cancellationToken);
        await SeedFeatureFlagsAsync(db, cancellationToken);
        await SeedInventoryLookupsAsync(db, cancellationToken);
        await SeedPriceTiersAsync(db, cancellationToken);
        await AccountingService.EnsureSystemAccountsAsync(db, cancellationToken);
    }

    /// <summary>
    /// Loads every permission key, every existing role–permission pair and every role in three
    /// queries, then adds an Allow mapping for each missing default pair and saves once. An
    /// existing pair is matched on RoleId and PermissionKey only, so a row already present with a
    /// different Effect is left untouched.
    /// </summary>
    private static async Task SeedDefaultRolePermissionsAsync(
        AppDbContext db,
        CancellationToken cancellationToken)
    {
        var allPermissions = await db.Permissions
            .Select(x => x.Key)
            .ToListAsync(cancellationToken);

        var existingMappings = await db.RolePermissions
            .Select(x => new { x.RoleId, x.PermissionKey })
            .ToListAsync(cancellationToken);

        var roles = await db.Roles
            .Select(x => new { x.Id, x.Name })
            .ToListAsync(cancellationToken);

        foreach (var role in roles)
        {
            var defaultPermissions = GetDefaultPermissionsForRole(role.Name, allPermissions);

            foreach (var permissionKey in defaultPermissions)
            {
                // This is a linear scan of the in-memory list, so the work grows with roles ×
                // default keys × existing mappings.
                var alreadyExists = existingMappings.Any(x =>
                    x.RoleId == role.Id &&
                    x.PermissionKey == permissionKey);

                if (!alreadyExists)
                {
                    db.RolePermissions.Add(new RolePermission
                    {
                        RoleId = role.Id,
                        PermissionKey = permissionKey,
                        Effect = PermissionEffect.Allow
                    });
                }
            }
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The three administrative names receive every key currently in Permissions, so keys added to
    /// the catalog later reach them on the next run. Other roles get the fixed lists as written,
    /// with no check against allPermissions. Matching is exact and case-sensitive: a role named
    /// "cashier" falls to the default arm and gets only "app.dashboard.view".
    /// </summary>
    private static IReadOnlyCollection<string> GetDefaultPermissionsForRole(
        string roleName,
        IReadOnlyCollection<string> allPermissions)
    {
        if (roleName is "Super Admin" or "Owner" or "Admin")
            return allPermissions.ToArray();

        return roleName switch
        {
            "Manager" =>
            [
                "app.dashboard.view",
                "pos.access",
                "pos.discount.apply",
                "sales.invoice.create",
                "inventory.view",
                "inventory.edit",
                "inventory.godowns.view",
                "customers.view",
                "customers.manage",
                "reports.view",
                "accounting.view"
            ],

            "Inventory Manager" =>
            [
                "app.dashboard.view",
                "inventory.view",
                "inventory.edit",
                "inventory.godowns.view",
                "inventory.stock.adjust",
                "reports.view"
            ],

            "Cashier" =>
            [
                "app.dashboard.view",
                "pos.access",
                "sales.invoice.create"
            ],

            "Auditor" =>
            [
                "app.dashboard.view",
                "reports.view",
                "customers.view",
                "accounting.view",
                "audit.view"
            ],

            _ =>
            [
                "app.dashboard.view"
            ]
        };
    }

    /// <summary>
    /// Roles are identified by Name with a case-sensitive Contains, so "cashier" and "Cashier"
    /// would count as different roles.
    /// </summary>
    private static async Task SeedRolesAsync(
        AppDbContext db,
        CancellationToken cancellationToken)
    {
        string[] roles =
        [
            "Super Admin",
            "Owner",
            "Admin",
            "Manager",
            "Inventory Manager",
            "Cashier",
            "Auditor"
        ];

        var existingRoleNames = await db.Roles
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);

        foreach (var roleName in roles)
        {
            if (!existingRoleNames.Contains(roleName))
            {
                db.Roles.Add(new Role
                {
                    Name = roleName
                });
            }
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task EnsurePhase9CustomerSchemaAsync(
        AppDbContext db,
        CancellationToken cancellationToken)
    {
        // SQLite accepts ADD COLUMN with NOT NULL on a table that already has rows only when a
        // non-null default is given, which is why each statement carries DEFAULT 0.
        await AddColumnIfMissingAsync(
            db,
            "Customers",
            "CreditLimitPaisa",
            "ALTER TABLE Customers ADD COLUMN CreditLimitPaisa INTEGER NOT NULL DEFAULT 0",
            cancellationToken);

        await AddColumnIfMissingAsync(
            db,
            "Customers",
            "CurrentBalancePaisa",
            "ALTER TABLE Customers ADD COLUMN CurrentBalancePaisa INTEGER NOT NULL DEFAULT 0",
            cancellationToken);

        await AddColumnIfMissingAsync(
            db,
            "Customers",
            "LoyaltyPointsBalance",
            "ALTER TABLE Customers ADD COLUMN LoyaltyPointsBalance INTEGER NOT NULL DEFAULT 0",
            cancellationToken);

        // ON DELETE CASCADE removes a customer's transactions when the Customers row is deleted,
        // provided SQLite foreign-key enforcement is on for the connection.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS CustomerTransactions (
                Id TEXT NOT NULL CONSTRAINT PK_CustomerTransactions PRIMARY KEY,
                IsDeleted INTEGER NOT NULL DEFAULT 0,
                CreatedAtUtc TEXT NOT NULL,
                CreatedByUserId TEXT NULL,
                ModifiedAtUtc TEXT NULL,
                ModifiedByUserId TEXT NULL,
                CustomerId TEXT NOT NULL,
                OccurredAtUtc TEXT NOT NULL,
                TransactionType TEXT NOT NULL,
                ReferenceNo TEXT NOT NULL,
                SourceDocumentType TEXT NOT NULL,
                SourceDocumentId TEXT NULL,
                DebitPaisa INTEGER NOT NULL,
                CreditPaisa INTEGER NOT NULL,
                BalanceAfterPaisa INTEGER NOT NULL,
                PointsDelta INTEGER NOT NULL,
                PointsBalanceAfter INTEGER NOT NULL,
                Notes TEXT NULL,
                CONSTRAINT FK_CustomerTransactions_Customers_CustomerId
                    FOREIGN KEY (CustomerId) REFERENCES Customers (Id) ON DELETE CASCADE
            );
            """,
            cancellationToken);

        // Supports reading one customer's history in time order.
        await db.Database.ExecuteSqlRawAsync(
            "CREATE INDEX IF NOT EXISTS IX_CustomerTransactions_CustomerId_OccurredAtUtc ON CustomerTransactions (CustomerId, OccurredAtUtc);",
            cancellationToken);

        // Supports finding the transactions written for a given source document.
        await db.Database.ExecuteSqlRawAsync(
            "CREATE INDEX IF NOT EXISTS IX_CustomerTransactions_SourceDocumentType_SourceDocumentId ON CustomerTransactions (SourceDocumentType, SourceDocumentId);",
            cancellationToken);
    }

    /// <summary>
    /// Uses the raw ADO.NET connection because EF has no API to list a table's columns. The
    /// connection is opened explicitly so the command can run on it.
    /// </summary>
    private static async Task AddColumnIfMissingAsync(
        AppDbContext db,
        string tableName,
        string columnName,
        string alterSql,
        CancellationToken cancellationToken)
    {
        var connection = db.Database.GetDbConnection();
        await db.Database.OpenConnectionAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info(\"{tableName.Replace("\"", "\"\"")}\")";

        var exists = false;
        // The reader is disposed before any ALTER runs, so the connection has no open reader when
        // the second command executes.
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                // Ordinal 1 of the table_info result is the column name.
                var existingColumnName = reader.GetString(1);
                // The comparison ignores case, matching SQLite's case-insensitive identifiers, so
                // "creditlimitpaisa" counts as present.
                if (string.Equals(existingColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        if (!exists)
        {
            // alterSql runs as given and is not checked against columnName. If it adds a different
            // column, the check fails on every run and the statement is attempted again.
            await db.Database.ExecuteSqlRawAsync(alterSql, cancellationToken);
        }
    }

    /// <summary>
    /// The defaults come from FeatureFlagDefaults and are matched by Key, so an existing flag keeps
    /// its stored state.
    /// </summary>
    private static async Task SeedFeatureFlagsAsync(
        AppDbContext db,
        CancellationToken cancellationToken)
    {
        var existingKeys = await db.FeatureFlags
            .Select(x => x.Key)
            .ToListAsync(cancellationToken);

        var defaultFlags = FeatureFlagDefaults.CreateDefaults();

        foreach (var flag in defaultFlags)
        {
            if (!existingKeys.Contains(flag.Key))
            {
                db.FeatureFlags.Add(flag);
            }
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Units are deduplicated by Symbol, while categories are deduplicated by Name. An existing
    /// unit with symbol "kg" under another name blocks "Kilogram" from being added.
    /// </summary>
    private static async Task SeedInventoryLookupsAsync(
        AppDbContext db,
        CancellationToken cancellationToken)
    {
        var units = new[]
        {
            new UnitOfMeasure
            {
                // AllowsFractional is true for the measurable units (kg, g, m, l) and false for
                // countable ones (pcs, ctn, box).
                Name = "Piece",
                Symbol = "pcs",
                AllowsFractional = false
            },
            new UnitOfMeasure
            {
                Name = "Kilogram",
                Symbol = "kg",
                AllowsFractional = true
            },
            new UnitOfMeasure
            {
                Name = "Gram",
                Symbol = "g",
                AllowsFractional = true
            },
            new UnitOfMeasure
            {
                Name = "Meter",
                Symbol = "m",
                AllowsFractional = true
            },
            new UnitOfMeasure
            {
                Name = "Litre",
                Symbol = "l",
                AllowsFractional = true
            },
            new UnitOfMeasure
            {
                Name = "Carton",
                Symbol = "ctn",
                AllowsFractional = false
            },
            new UnitOfMeasure
            {
                Name = "Box",
                Symbol = "box",
                AllowsFractional = false
            }
        };

        var existingUnitSymbols = await db.Units
            .Select(x => x.Symbol)
            .ToListAsync(cancellationToken);

        foreach (var unit in units)
        {
            if (!existingUnitSymbols.Contains(unit.Symbol))
            {
                db.Units.Add(unit);
            }
        }

        var categories = new[]
        {
            "General",
            "Medicine",
            "Grocery",
            "Electronics",
            "Hardware",
            "Sanitary",
            "Warehouse Goods"
        };

        var existingCategoryNames = await db.Categories
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);

        foreach (var categoryName in categories)
        {
            if (!existingCategoryNames.Contains(categoryName))
            {
                db.Categories.Add(new Category
                {
                    Name = categoryName
                });
            }
        }

        // One save commits both the new units and the new categories.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Tiers are matched by Name. An existing tier keeps its own SortOrder, and only missing tiers
    /// are inserted with 10, 20 or 30.
    /// </summary>
    private static async Task SeedPriceTiersAsync(
        AppDbContext db,
        CancellationToken cancellationToken)
    {
        var priceTiers = new[]
        {
            new PriceTier
            {
                Name = "Retail",
                SortOrder = 10
            },
            new PriceTier
            {
                Name = "Wholesale",
                SortOrder = 20
            },
            new PriceTier
            {
                Name = "Distributor",
                SortOrder = 30
            }
        };

        var existingPriceTierNames = await db.PriceTiers
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);

        foreach (var priceTier in priceTiers)
        {
            if (!existingPriceTierNames.Contains(priceTier.Name))
            {
                db.PriceTiers.Add(priceTier);
            }
        }

        await db.SaveChangesAsync(cancellationToken);
    }
}
