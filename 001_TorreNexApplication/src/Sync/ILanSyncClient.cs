/*
 * Fetches products and inventory stock from a LAN server and posts a sale to it, using the same
 * DTOs as the catalog and sales services.
 */
namespace TorreNex.Application.Sync;

public interface ILanSyncClient
{
    Task<IReadOnlyList<ProductCatalogItemDto>> GetProductsAsync(string? search, int take, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InventoryStockDto>> GetInventoryStockAsync(IReadOnlyCollection<Guid> productIds, CancellationToken cancellationToken = default);
    Task<SaleSyncResponseDto> PostSaleAsync(SaleSyncRequestDto request, CancellationToken cancellationToken = default);
}
