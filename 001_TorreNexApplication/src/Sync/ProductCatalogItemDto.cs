namespace TorreNex.Application.Sync;

/// <summary>
/// One catalog product, carrying retail, wholesale and distributor prices side by side.
/// </summary>
public sealed record ProductCatalogItemDto(
    Guid Id,
    string Sku,
    string Barcode,
    string Name,
    string UnitSymbol,
    decimal RetailPrice,
    decimal WholesalePrice,
    decimal DistributorPrice,
    decimal StockOnHand,
    // True when the product is lot/batch-tracked. Defaults to false.
    bool IsBatchTracked = false);
