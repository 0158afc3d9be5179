using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Customers;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Security;
using TorreNex.Infrastructure.Persistence;
using TorreNex.Infrastructure.Security;
using Xunit;

namespace TorreNex.Tests;

public sealed class StartupTests
{
    [Fact]
    public async Task A_new_database_starts_with_the_static_data_and_a_second_start_adds_nothing()
    {
        await using var app = await TestApp.StartAsync();
        await using (var db = app.CreateDb())
        {
            Assert.Equal(
                ["Admin", "Auditor", "Cashier", "Inventory Manager", "Manager", "Owner", "Super Admin"],
                await db.Roles.Select(x => x.Name).OrderBy(x => x).ToListAsync());
            var permissionKeys = PermissionCatalog.All.Select(x => x.Key).Order().ToList();
            Assert.Equal(permissionKeys, await db.Permissions.Select(x => x.Key).OrderBy(x => x).ToListAsync());
            Assert.Equal(permissionKeys, await GrantsOfRoleAsync(db, "Owner"));
            Assert.Equal(["app.dashboard.view", "pos.access", "sales.invoice.create"], await GrantsOfRoleAsync(db, "Cashier"));
            Assert.Equal(["box", "ctn", "g", "kg", "l", "m", "pcs"], await db.Units.Select(x => x.Symbol).OrderBy(x => x).ToListAsync());
            Assert.Equal(7, await db.Categories.CountAsync());
            Assert.Equal(["Retail", "Wholesale", "Distributor"], await db.PriceTiers.OrderBy(x => x.SortOrder).Select(x => x.Name).ToListAsync());
            var accountCodes = await db.LedgerAccounts.Where(x => x.IsSystem).Select(x => x.Code).ToListAsync();
            Assert.Contains("1000", accountCodes);
            Assert.Contains("4000", accountCodes);
            Assert.Equal(
                FeatureFlagDefaults.OptionalDefaults.OrderBy(x => x.Key).ToList(),
                (await db.FeatureFlags.ToListAsync()).Select(x => KeyValuePair.Create(x.Key, x.IsEnabled)).OrderBy(x => x.Key).ToList());
        }

        var countsAfterFirstStart = await CountStaticRowsAsync(app);
        await using (var db = app.CreateDb())
        {
            await RunStartUpAsync(db);
        }

        Assert.Equal(countsAfterFirstStart, await CountStaticRowsAsync(app));
    }

    [Fact]
    public async Task The_start_up_brings_an_old_database_up_to_the_current_shape()
    {
        await using var app = await TestApp.StartAsync();
        var userId = Guid.NewGuid();
        Guid customerId;
        await using (var db = app.CreateDb())
        {
            var customer = new Customer { Name = "Rahim Store", Phone = "01700000000" };
            db.Customers.Add(customer);
            await db.SaveChangesAsync();
            customerId = customer.Id;

            // The shape before customer credit and the cashbox: no ledger tables, no credit columns.
            await db.Database.ExecuteSqlRawAsync("DROP TABLE CashboxShifts");
            await db.Database.ExecuteSqlRawAsync("DROP TABLE CustomerTransactions");
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE Customers DROP COLUMN CreditLimitPaisa");
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE Customers DROP COLUMN CurrentBalancePaisa");
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE Customers DROP COLUMN LoyaltyPointsBalance");
        }

        await using (var db = app.CreateDb())
        {
            await RunStartUpAsync(db);
        }

        await app.Get<ICustomerAccountService>().RecordCreditSaleAsync(customerId, Guid.NewGuid(), "INV-0001", 25_000);
        var shift = await app.Get<IShiftManagementService>().OpenShiftAsync(userId, "Karim", 500m);

        await using (var db = app.CreateDb())
        {
            var customer = await db.Customers.SingleAsync(x => x.Id == customerId);
            Assert.Equal(("Rahim Store", 0L, 25_000L, 0L), (customer.Name, customer.CreditLimitPaisa, customer.CurrentBalancePaisa, customer.LoyaltyPointsBalance));
            Assert.Equal(1, await db.CustomerTransactions.CountAsync(x => x.CustomerId == customerId));
            Assert.Equal(50_000, (await db.CashboxShifts.SingleAsync(x => x.PosShiftId == shift.Id)).OpeningBalancePaisa);
        }
    }

    [Fact]
    public async Task A_soft_deleted_row_is_hidden_from_queries_and_audit_times_are_stamped()
    {
        await using var app = await TestApp.StartAsync();
        var startedAtUtc = DateTime.UtcNow;
        var role = new Role { Name = "Night Shift" };
        await using (var db = app.CreateDb())
        {
            db.Roles.Add(role);
            await db.SaveChangesAsync();
            role.IsDeleted = true;
            await db.SaveChangesAsync();
        }

        await using (var db = app.CreateDb())
        {
            Assert.False(await db.Roles.AnyAsync(x => x.Name == "Night Shift"));
            var stored = await db.Roles.IgnoreQueryFilters().SingleAsync(x => x.Name == "Night Shift");
            Assert.True(stored.IsDeleted);
            Assert.InRange(stored.CreatedAtUtc, startedAtUtc.AddSeconds(-1), DateTime.UtcNow);
            Assert.NotNull(stored.ModifiedAtUtc);
        }
    }

    /// <summary>The sequence App.InitializeDatabaseAsync runs on every launch.</summary>
    private static async Task RunStartUpAsync(AppDbContext db)
    {
        await db.Database.EnsureCreatedAsync();
        await DatabaseSchemaUpgrader.ApplySafeUpgradesAsync(db);
        await DatabaseSeeder.SeedStaticDataAsync(db);
        await DatabaseSchemaUpgrader.ApplySafeUpgradesAsync(db);
    }

    private static async Task<List<string>> GrantsOfRoleAsync(AppDbContext db, string roleName)
    {
        var roleId = await db.Roles.Where(x => x.Name == roleName).Select(x => x.Id).SingleAsync();
        return await db.RolePermissions
            .Where(x => x.RoleId == roleId && x.Effect == PermissionEffect.Allow)
            .Select(x => x.PermissionKey)
            .OrderBy(x => x)
            .ToListAsync();
    }

    private static async Task<int[]> CountStaticRowsAsync(TestApp app)
    {
        await using var db = app.CreateDb();
        return
        [
            await db.Roles.CountAsync(), await db.Permissions.CountAsync(), await db.RolePermissions.CountAsync(),
            await db.Units.CountAsync(), await db.Categories.CountAsync(), await db.PriceTiers.CountAsync(),
            await db.LedgerAccounts.CountAsync(), await db.FeatureFlags.CountAsync()
        ];
    }
}
