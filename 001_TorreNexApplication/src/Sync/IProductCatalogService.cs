/*
 * Searches products, looks one up by SKU or barcode, reads stock for a set of product ids, and
 * lists a product's active batches; Invalidate is synchronous.
 */
namespace TorreNex.Application.Sync;

public interface IProductCatalogService
{
    Task<IReadOnlyList<ProductCatalogItemDto>> SearchProductsAsync(string? search, int take = 60, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result allows for no product matching the SKU or barcode.
    /// </summary>
    Task<ProductCatalogItemDto?> FindBySkuOrBarcodeAsync(string skuOrBarcode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Stock comes back either as a plain quantity per product id or as InventoryStockDto records.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, decimal>> GetStockByProductAsync(IReadOnlyCollection<Guid> productIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InventoryStockDto>> GetInventoryStockAsync(IReadOnlyCollection<Guid> productIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProductBatchDto>> GetActiveBatchesAsync(Guid productId, CancellationToken cancellationToken = default);
    void Invalidate();
}
