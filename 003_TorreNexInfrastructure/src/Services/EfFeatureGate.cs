/*
 * Decides whether features are on by combining the installed license with the FeatureFlags table.
 * The license is verified once and then cached for this instance. Each check opens a short-lived
 * database context from the factory. A Standard edition license forces Accounting, Delivery,
 * Ecommerce and Manufacturing off, whatever the table says.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Licensing;
using TorreNex.Domain.Configuration;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Infrastructure.Services;

public sealed class EfFeatureGate : IFeatureGate
{
    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;
    private readonly ILicenseVerificationService _licenseService;
    /// <summary>
    /// Set only after a valid verification; an invalid result leaves it null, so the next call
    /// verifies again.
    /// </summary>
    private LicenseInfo? _cachedLicense;

    public EfFeatureGate(IDbContextFactory<AppDbContext> dbContextFactory, ILicenseVerificationService licenseService)
    {
        _dbContextFactory = dbContextFactory;
        _licenseService = licenseService;
    }

    public async Task<bool> IsEnabledAsync(FeatureKey key, CancellationToken cancellationToken = default)
    {
        var license = await GetLicenseAsync(cancellationToken);
        // With no valid license every feature reads as disabled, and the database is never
        // queried.
        if (license is null) return false;

        // Standard edition is hard-limited to basic POS functions
        if (license.Edition == "Standard" && key is FeatureKey.Accounting or FeatureKey.Delivery or FeatureKey.Ecommerce or FeatureKey.Manufacturing)
        {
            return false;
        }

        // Falls back to database FeatureFlag or defaults
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // If no row exists for the key, FirstOrDefaultAsync yields false, so unlisted features are
        // off.
        var enabled = await db.FeatureFlags
            .Where(x => x.Key == key)
            .Select(x => x.IsEnabled)
            .FirstOrDefaultAsync(cancellationToken);

        return enabled;
    }

    public async Task<IReadOnlyDictionary<FeatureKey, bool>> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var license = await GetLicenseAsync(cancellationToken);
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The map holds only keys that have a row, so a key missing from the table is missing from
        // the result rather than mapped to false.
        var map = await db.FeatureFlags
            .AsNoTracking()
            .ToDictionaryAsync(x => x.Key, x => x.IsEnabled, cancellationToken);

        if (license?.Edition == "Standard")
        {
            // Loops over a copy of the keys so the dictionary can be written inside the loop.
            foreach (var key in map.Keys.ToList())
            {
                if (key is FeatureKey.Accounting or FeatureKey.Delivery or FeatureKey.Ecommerce or FeatureKey.Manufacturing)
                {
                    map[key] = false;
                }
            }
        }

        return map;
    }

    private async Task<LicenseInfo?> GetLicenseAsync(CancellationToken ct)
    {
        if (_cachedLicense is not null) return _cachedLicense;

        var result = await _licenseService.VerifyInstalledLicenseAsync(ct);
        if (result.IsValid)
        {
            _cachedLicense = result.License;
        }

        return _cachedLicense;
    }
}
