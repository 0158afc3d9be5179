/*
 * Records one audited action: the entity it touched, its outcome, and optional before and after
 * JSON snapshots, with metadata defaulting to an empty JSON object.
 */
namespace TorreNex.Application.Abstractions;

public interface IAuditWriter
{
    Task WriteAsync(
        string actionKey,
        string entityName,
        string entityId,
        string outcome,
        string? beforeJson = null,
        string? afterJson = null,
        string metadataJson = "{}",
        CancellationToken cancellationToken = default);
}
