/*
 * One recorded action: the optional user, the action key, the target entity's name and id, the
 * outcome and time, plus extra detail as JSON text.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Security;

public class AuditLog : AuditableEntity
{
    public Guid? UserAccountId { get; set; }

    public string ActionKey { get; set; } = string.Empty;

    public string EntityName { get; set; } = string.Empty;

    /// <summary>
    /// The id is text, so keys of any type fit.
    /// </summary>
    public string EntityId { get; set; } = string.Empty;

    public string Outcome { get; set; } = string.Empty;

    public DateTime OccurredAtUtc { get; set; }

    public string MetadataJson { get; set; } = string.Empty;
}
