/*
 * Answers whether a feature key is enabled, either one key at a time or as a snapshot dictionary
 * keyed by feature.
 */
namespace TorreNex.Application.Abstractions;

using TorreNex.Domain.Configuration;

public interface IFeatureGate
{
    Task<bool> IsEnabledAsync(FeatureKey key, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<FeatureKey, bool>> GetSnapshotAsync(CancellationToken cancellationToken = default);
}
