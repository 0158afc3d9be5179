/*
 * Exercises the administration services against a test app: backup and restore with an emergency
 * copy, reclaiming freed database pages, current-user role and permission checks, and
 * licence-driven feature gating. Each test starts its own TestApp and opens a fresh DbContext
 * through CreateDb for every step, so each read sees what an earlier step saved rather than
 * tracked objects.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Licensing;
using TorreNex.Application.Storage;
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Security;
using Xunit;

namespace TorreNex.Tests;

public sealed class AdministrationTests
{
    [Fact]
    public async Task A_restore_brings_the_backed_up_data_back_and_first_keeps_the_database_as_an_emergency_copy()
    {
        await using var app = await TestApp.StartAsync();
        var backups = app.Get<IDatabaseBackupService>();
        var folder = Directory.CreateTempSubdirectory("torrenex-backup-").FullName;
        await using (var db = app.CreateDb())
        {
            db.Customers.Add(new Customer { Name = "Rahim Store", Phone = "01700000000" });
            await db.SaveChangesAsync();
        }

        // The backup is taken while "Rahim Store" is the only customer, so restoring it must bring
        // back exactly that one name.
        var backupPath = await backups.CreateBackupAsync(Path.Combine(folder, "backup.zip"));
        await using (var db = app.CreateDb())
        {
            (await db.Customers.SingleAsync()).Name = "Rahim Store (renamed)";
            db.Customers.Add(new Customer { Name = "Karim Traders", Phone = "01800000000" });
            await db.SaveChangesAsync();
        }

        // One second of slack so the emergency copy written during the restore still passes the >=
        // filter despite clock or file-time rounding.
        var restoreStartedUtc = DateTime.UtcNow.AddSeconds(-1);
        await backups.RestoreBackupAsync(backupPath);

        // The rename and the added "Karim Traders" are gone, so the restore replaced the database
        // rather than merging into it.
        Assert.Equal(["Rahim Store"], await CustomerNamesAsync(app));
        // The restore first saves the current database as an Emergency_*.zip; SingleOrDefault
        // picks the file written since the restore began and throws if two match.
        var emergencyCopy = new DirectoryInfo(AppStoragePaths.GetPath("EmergencyBackups"))
            .GetFiles("Emergency_*.zip")
            .SingleOrDefault(x => x.LastWriteTimeUtc >= restoreStartedUtc);
        Assert.NotNull(emergencyCopy);

        // The emergency copy holds the changed data. It is restored from a copy, since a restore
        // in the same minute rewrites its path.
        var emergencyCopyPath = emergencyCopy.CopyTo(Path.Combine(folder, "emergency.zip")).FullName;
        await backups.RestoreBackupAsync(emergencyCopyPath);
        // Restoring the emergency copy returns the state just before the first restore: both
        // customers, with the renamed one, in name order.
        Assert.Equal(["Karim Traders", "Rahim Store (renamed)"], await CustomerNamesAsync(app));
    }

    [Fact]
    public async Task Vacuum_gives_the_pages_of_deleted_rows_back()
    {
        await using var app = await TestApp.StartAsync();
        await using (var db = app.CreateDb())
        {
            // 2000 rows with 200-character addresses fill enough pages that deleting them leaves
            // many pages free.
            db.Customers.AddRange(Enumerable.Range(0, 2000).Select(x => new Customer { Name = $"Customer {x}", Address = new string('x', 200) }));
            await db.SaveChangesAsync();
            // ExecuteDeleteAsync runs one SQL DELETE instead of going through SaveChanges, and
            // IgnoreQueryFilters lets it reach every row whatever filter the context applies.
            await db.Customers.IgnoreQueryFilters().ExecuteDeleteAsync();
        }

        // freelist_count is SQLite's count of unused pages in the file; it is positive after the
        // delete, and VACUUM rebuilds the file so it drops to zero.
        Assert.True(await FreePagesAsync(app) > 0);
        await app.Get<IDatabaseBackupService>().VacuumDatabaseAsync();
        Assert.Equal(0, await FreePagesAsync(app));
    }

    [Fact]
    public async Task Role_and_permission_checks_ignore_case_and_a_super_admin_passes_them_all()
    {
        await using var app = await TestApp.StartAsync();
        List<string> cashierGrants;
        await using (var db = app.CreateDb())
        {
            // Reads the allowed keys of the seeded Cashier role; ordering makes the list
            // comparison independent of storage order.
            cashierGrants = await db.Roles
                .Where(x => x.Name == "Cashier")
                .SelectMany(x => x.Permissions)
                .Where(x => x.Effect == PermissionEffect.Allow)
                .Select(x => x.PermissionKey)
                .OrderBy(x => x)
                .ToListAsync();
        }

        Assert.Equal(["app.dashboard.view", "pos.access", "sales.invoice.create"], cashierGrants);
        var currentUser = app.Get<ICurrentUserService>();
        currentUser.SetCurrentUser(Guid.NewGuid(), "Karim", ["Cashier"], cashierGrants);
        // The checks compare case-insensitively: "CASHIER" matches the role "Cashier", and
        // "POS.Access" matches the grant "pos.access".
        Assert.True(currentUser.IsInRole("CASHIER"));
        Assert.True(currentUser.HasPermission("POS.Access"));
        Assert.False(currentUser.IsInRole("Owner"));
        // settings.manage is not among the three Cashier grants, so it is refused.
        Assert.False(currentUser.HasPermission("settings.manage"));

        // Set without roles or permissions; the super-admin flag alone makes every role and
        // permission check pass.
        currentUser.SetCurrentUser(Guid.NewGuid(), "Owner", isSuperAdmin: true);
        Assert.True(currentUser.IsInRole("Owner"));
        Assert.True(currentUser.HasPermission("settings.manage"));

        // After Clear there is no user id and even a permission the cashier held is refused.
        currentUser.Clear();
        Assert.Null(currentUser.UserId);
        Assert.False(currentUser.HasPermission("pos.access"));
    }

    [Fact]
    public async Task A_Standard_licence_turns_the_restricted_features_off_and_without_a_licence_every_check_is_off()
    {
        // The four features the test expects a Standard licence to withhold.
        FeatureKey[] restricted = [FeatureKey.Accounting, FeatureKey.Delivery, FeatureKey.Ecommerce, FeatureKey.Manufacturing];
        // FixedLicense is registered as the licence verification service with the tier "Standard".
        await using (var app = await TestApp.StartAsync(configure: services => services.AddSingleton<ILicenseVerificationService>(new FixedLicense("Standard"))))
        {
            // Every flag is switched on in the database first, so only the licence can turn a
            // feature off.
            await EnableEveryFeatureAsync(app);
            var gate = app.Get<IFeatureGate>();
            var snapshot = await gate.GetSnapshotAsync();
            foreach (var key in Enum.GetValues<FeatureKey>())
            {
                // The key travels with the result, so a failing assertion names the feature; the
                // snapshot and the single check must agree.
                var expected = (key, !restricted.Contains(key));
                Assert.Equal(expected, (key, snapshot[key]));
                Assert.Equal(expected, (key, await gate.IsEnabledAsync(key)));
            }
        }

        // The program's own licence service, with no licence installed.
        await using (var app = await TestApp.StartAsync())
        {
            await EnableEveryFeatureAsync(app);
            var gate = app.Get<IFeatureGate>();
            foreach (var key in Enum.GetValues<FeatureKey>())
            {
                // With no licence installed every feature reads off, even though each flag is
                // enabled.
                Assert.Equal((key, false), (key, await gate.IsEnabledAsync(key)));
            }
        }
    }

    private static async Task<long> FreePagesAsync(TestApp app)
    {
        await using var db = app.CreateDb();
        // EF maps a scalar SqlQueryRaw result from a column named Value, hence the alias.
        return await db.Database.SqlQueryRaw<long>("SELECT freelist_count AS Value FROM pragma_freelist_count").SingleAsync();
    }

    private static async Task<List<string>> CustomerNamesAsync(TestApp app)
    {
        await using var db = app.CreateDb();
        return await db.Customers.Select(x => x.Name).OrderBy(x => x).ToListAsync();
    }

    private static async Task EnableEveryFeatureAsync(TestApp app)
    {
        await using var db = app.CreateDb();
        var storedKeys = await db.FeatureFlags.Select(x => x.Key).ToListAsync();
        // Except adds rows only for keys with no stored flag, so no key is duplicated;
        // ExecuteUpdateAsync then enables all flags in one SQL UPDATE.
        db.FeatureFlags.AddRange(Enum.GetValues<FeatureKey>().Except(storedKeys).Select(key => new FeatureFlag { Key = key, OptionsJson = "{}" }));
        await db.SaveChangesAsync();
        await db.FeatureFlags.ExecuteUpdateAsync(x => x.SetProperty(flag => flag.IsEnabled, true));
    }
}
