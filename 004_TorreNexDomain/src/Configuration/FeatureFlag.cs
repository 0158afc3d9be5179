/*
 * On/off switch for one FeatureKey, with its settings kept as JSON text.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Configuration;

public class FeatureFlag : AuditableEntity
{
    public FeatureKey Key { get; set; }

    public bool IsEnabled { get; set; }

    public string OptionsJson { get; set; } = string.Empty;
}
