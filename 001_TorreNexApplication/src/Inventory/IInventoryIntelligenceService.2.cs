/*
 * Builds an inventory intelligence snapshot; options may be omitted or passed as null.
 */
namespace TorreNex.Application.Inventory;

public interface IInventoryIntelligenceService
{
    Task<InventoryIntelligenceSnapshot> BuildSnapshotAsync(
        InventoryIntelligenceOptions? options = null,
        CancellationToken cancellationToken = default);
}
