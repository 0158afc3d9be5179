/*
 * Tests that whether a workspace opens depends on the stored wizard feature flags, the licensed
 * edition and the signed-in role's permissions, all together. Each test starts a test app, writes
 * the flags straight to the database, reads a flag snapshot through IFeatureGate, signs in with a
 * role's seeded grants, and then asks WorkspaceAccessPolicy about workspace keys. The flags must
 * be written before the snapshot is read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Licensing;
using TorreNex.Desktop.Security;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Security;
using Xunit;

namespace TorreNex.Tests;

public sealed class WorkspaceAccessTests
{
    [Fact]
    public async Task A_screen_gated_on_a_feature_opens_only_with_its_wizard_flag_on_and_the_permission()
    {
        await using var app = await TestApp.StartAsync();
        // MultipleGodowns and B2BWholesaleBilling are not passed here, so they are stored as
        // disabled. That is what makes the godowns and b2b checks below fail.
        await WriteWizardFlagsAsync(app, FeatureKey.ExpiryDateTracking, FeatureKey.SerialWarrantyTracking, FeatureKey.Accounting);
        // This is read after the write, so it sees the flags just saved.
        var flags = await app.Get<IFeatureGate>().GetSnapshotAsync();
        var manager = await SignInAsAsync(app, "Manager");

        Assert.True(WorkspaceAccessPolicy.CanAccessWorkspace("expiry", manager, flags));
        Assert.True(WorkspaceAccessPolicy.CanAccessWorkspace("serials", manager, flags));
        Assert.True(WorkspaceAccessPolicy.CanAccessWorkspace("accounting", manager, flags));
        // Flag off, permission held.
        Assert.False(WorkspaceAccessPolicy.CanAccessWorkspace("godowns", manager, flags));
        Assert.False(WorkspaceAccessPolicy.CanAccessWorkspace("b2b", manager, flags));
        // Flag on, permission missing: the Manager role has accounting.view but not accounting.post.
        Assert.False(WorkspaceAccessPolicy.CanAccessWorkspace("expenses", manager, flags));
        // The Cashier role is expected to lack the expiry permission even though its flag is on.
        var cashier = await SignInAsAsync(app, "Cashier");
        Assert.False(WorkspaceAccessPolicy.CanAccessWorkspace("expiry", cashier, flags));
    }

    [Fact]
    public async Task The_standard_edition_keeps_accounting_hidden_though_the_wizard_turned_it_on()
    {
        // This swaps in a license service fixed to the Standard edition. The feature gate then
        // applies the edition on top of the stored flags.
        await using var app = await TestApp.StartAsync(configure: services =>
            services.AddSingleton<ILicenseVerificationService>(new FixedLicense("Standard")));
        await WriteWizardFlagsAsync(app, FeatureKey.ExpiryDateTracking, FeatureKey.Accounting);
        var flags = await app.Get<IFeatureGate>().GetSnapshotAsync();
        var owner = await SignInAsAsync(app, "Owner");

        Assert.True(WorkspaceAccessPolicy.CanAccessWorkspace("expiry", owner, flags));
        Assert.False(WorkspaceAccessPolicy.CanAccessWorkspace("accounting", owner, flags));
    }

    /// <summary>Writes the nine flags as SetupWizardViewModel.UpsertFeatureFlagsAsync does.</summary>
    private static async Task WriteWizardFlagsAsync(TestApp app, params FeatureKey[] enabled)
    {
        // These are the nine keys this helper writes. Any other flag rows in the database are left
        // as they are.
        FeatureKey[] wizardKeys =
        [
            FeatureKey.ExpiryDateTracking, FeatureKey.SerialWarrantyTracking, FeatureKey.MultipleGodowns,
            FeatureKey.FractionalQuantities, FeatureKey.B2BWholesaleBilling, FeatureKey.Accounting,
            FeatureKey.ThermalPrinting, FeatureKey.A4InvoicePrinting, FeatureKey.MobileBankingPayments
        ];
        await using var db = app.CreateDb();
        var existingFlags = await db.FeatureFlags.ToListAsync();
        foreach (var key in wizardKeys)
        {
            // An existing row is reused so that no second row is added for the same key.
            var flag = existingFlags.FirstOrDefault(x => x.Key == key);
            if (flag is null)
            {
                flag = new FeatureFlag { Key = key, OptionsJson = "{}" };
                db.FeatureFlags.Add(flag);
            }

            // Every wizard key is set on each call, so a key left out of enabled is switched off
            // even if an earlier call turned it on.
            flag.IsEnabled = enabled.Contains(key);
        }

        await db.SaveChangesAsync();
    }

    /// <summary>A user holding the seeded grants of one role.</summary>
    private static async Task<ICurrentUserService> SignInAsAsync(TestApp app, string roleName)
    {
        await using var db = app.CreateDb();
        // SingleAsync throws if no role has this name or if more than one does.
        var roleId = await db.Roles.Where(x => x.Name == roleName).Select(x => x.Id).SingleAsync();
        // Only grants with the Allow effect are collected, so any other effect contributes no
        // permission.
        var permissions = await db.RolePermissions
            .Where(x => x.RoleId == roleId && x.Effect == PermissionEffect.Allow)
            .Select(x => x.PermissionKey)
            .ToListAsync();
        var currentUser = app.Get<ICurrentUserService>();
        // A new random user id is used on each call, and the role name also serves as the only
        // entry in the role list.
        currentUser.SetCurrentUser(Guid.NewGuid(), roleName, [roleName], permissions);
        return currentUser;
    }
}
