/*
 * Holds the default on/off state for nine optional feature keys, five off and four on, and turns
 * each into a FeatureFlag entity with an empty JSON options object.
 */
using TorreNex.Domain.Configuration;

namespace TorreNex.Infrastructure.Persistence;

public static class FeatureFlagDefaults
{
    public static IReadOnlyDictionary<FeatureKey, bool> OptionalDefaults { get; } = new Dictionary<FeatureKey, bool>
    {
        [FeatureKey.TransactionAudit] = false,
        [FeatureKey.ExpiryQuarantine] = false,
        [FeatureKey.NbrEInvoicing] = false,
        [FeatureKey.SyncInfrastructure] = false,
        [FeatureKey.MasterDataTransfer] = false,
        [FeatureKey.CashierCommissions] = true,
        [FeatureKey.LoyaltyPoints] = true,
        [FeatureKey.CreditPayments] = true,
        [FeatureKey.BanglaLedger] = true
    };

    /// <summary>
    /// As an iterator, this builds new FeatureFlag instances each time the result is enumerated.
    /// </summary>
    public static IEnumerable<FeatureFlag> CreateDefaults()
    {
        foreach (var item in OptionalDefaults)
        {
            yield return new FeatureFlag
            {
                Key = item.Key,
                IsEnabled = item.Value,
                OptionsJson = "{}"
            };
        }
    }
}
