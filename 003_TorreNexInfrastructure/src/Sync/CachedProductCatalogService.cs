/*
 * Answers product catalog, stock and batch queries, either from a remote LAN sync client when the
 * settings say client mode, or from the local EF Core database otherwise. Search results are
 * cached in memory under a key built from the take limit and search text, with an expiry from
 * settings, and one semaphore guards that cache. Local lookups first project active products, then
 * BuildCatalogItemsAsync adds unit symbols, tier prices and summed stock ledger quantities,
 * falling back to prices in the product's dynamic attributes JSON. Stock is stored as integer
 * micro-units and prices as paisa, and both are converted to decimals here. Queries by id list use
 * raw SQL with one SQLite parameter per Guid.
 */
using System.Data.Common;
using System.Text.Json;
using TorreNex.Application.Sync;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Infrastructure.Sync;

public sealed class CachedProductCatalogService : IProductCatalogService
{
    /// <summary>
    /// Ledger quantities are whole micro-units, so dividing by this gives decimal stock; 2,500,000
    /// becomes 2.5.
    /// </summary>
    private const int MicroUnit = 1_000_000;

    private readonly IDbContextFactory<AppDbContext> _dbContextFactory;
    private readonly ILanSyncSettings _settings;
    private readonly ILanSyncClient _client;
    /// <summary>
    /// Single-permit lock around _productCache, because Dictionary does not support concurrent
    /// writes. It is held only while the dictionary is touched, never during a fetch.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);
    /// <summary>
    /// Keys look like "take|search" and compare case-insensitively, so searches for "ABC" and "abc"
    /// with the same take share one entry.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _productCache = new(StringComparer.OrdinalIgnoreCase);

    public CachedProductCatalogService(
        IDbContextFactory<AppDbContext> dbContextFactory,
        ILanSyncSettings settings,
        ILanSyncClient client)
    {
        _dbContextFactory   = dbContextFactory;
        _settings           = settings;
        _client             = client;
    }

    public async Task<IReadOnlyList<ProductCatalogItemDto>> SearchProductsAsync(
        string search,
        int            take              = 60,
        CancellationToken cancellationToken = default)
    {
        // Null and surrounding spaces normalize together, and take is forced into 1..500, so take
        // 0 with search "  milk " gives key "1|milk".
        var normalizedSearch = search?.Trim() ?? "";
        var normalizedTake   = Math.Clamp(take, 1, 500);
        var cacheKey         = $"{normalizedTake}|{normalizedSearch}";

        await _cacheLock.WaitAsync(cancellationToken);
        try
        {
            // An entry is served only while its expiry lies in the future. Expired entries stay in
            // the dictionary until the same key is stored again or Invalidate runs.
            if (_productCache.TryGetValue(cacheKey, out var cacheEntry) && cacheEntry.ExpiresAt > DateTimeOffset.UtcNow)
                return cacheEntry.Items;
        }
        finally
        {
            _cacheLock.Release();
        }

        // The lock is not held here, so two concurrent misses on one key both fetch, and the later
        // store overwrites the earlier one.
        IReadOnlyList<ProductCatalogItemDto> items;
        if (_settings.IsClientMode)
        {
            items = await _client.GetProductsAsync(normalizedSearch, normalizedTake, cancellationToken);
        }
        else
        {
            items = await SearchLocalProductsAsync(normalizedSearch, normalizedTake, cancellationToken);
        }

        await _cacheLock.WaitAsync(cancellationToken);
        try
        {
            // Expiry is measured from the time of storing. If ProductCacheSeconds is zero or
            // negative the entry is already stale, and every call fetches again.
            _productCache[cacheKey] = new CacheEntry(DateTimeOffset.UtcNow.AddSeconds(_settings.ProductCacheSeconds), items);
        }
        finally
        {
            _cacheLock.Release();
        }

        return items;
    }

    public async Task<ProductCatalogItemDto?> FindBySkuOrBarcodeAsync(
        string skuOrBarcode,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(skuOrBarcode))
            return null;

        var normalized = skuOrBarcode.Trim();
        // The search matches substrings and returns up to 20 rows, so an exact case-insensitive
        // SKU or barcode match is then picked from those rows.
        var cached = (await SearchProductsAsync(normalized, 20, cancellationToken))
            .FirstOrDefault(x => string.Equals(x.Sku, normalized, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Barcode, normalized, StringComparison.OrdinalIgnoreCase));
        // In client mode a miss returns null and never reaches the local database.
        if (cached is not null || _settings.IsClientMode)
            return cached;

        // A direct equality lookup finds a product that the name-ordered search cut off after 20
        // rows.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var product = await db.Products.AsNoTracking()
            .Where(x => x.IsActive && (x.Sku == normalized || x.PrimaryBarcode == normalized))
            .Select(x => new ProductProjection(
                x.Id,
                x.Sku,
                x.PrimaryBarcode,
                x.Name,
                x.BaseUnitId,
                x.DynamicAttributesJson))
            .FirstOrDefaultAsync(cancellationToken);

        // An empty list makes BuildCatalogItemsAsync return no items, so FirstOrDefault yields
        // null when nothing matched.
        return (await BuildCatalogItemsAsync(db, product is null ? [] : [product], cancellationToken)).FirstOrDefault();
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> GetStockByProductAsync(
        IReadOnlyCollection<Guid> productIds,
        CancellationToken cancellationToken = default)
    {
        // Products that are inactive or unknown are not returned by GetInventoryStockAsync, so
        // their ids are absent from the dictionary rather than mapped to zero.
        return (await GetInventoryStockAsync(productIds, cancellationToken)).ToDictionary(x => x.ProductId, x => x.StockOnHand);
    }

    public async Task<IReadOnlyList<InventoryStockDto>> GetInventoryStockAsync(
        IReadOnlyCollection<Guid> productIds,
        CancellationToken cancellationToken = default)
    {
        if (_settings.IsClientMode)
            return await _client.GetInventoryStockAsync(productIds, cancellationToken);

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var ids = productIds.Distinct().ToArray();
        // An empty id list does not mean "none". It returns the first 500 active products by name.
        var products = ids.Length == 0
            ? await db.Products.AsNoTracking()
                .Where(x => x.IsActive)
                .OrderBy(x => x.Name)
                .Take(500)
                .Select(x => new ProductProjection(
                    x.Id,
                    x.Sku,
                    x.PrimaryBarcode,
                    x.Name,
                    x.BaseUnitId,
                    x.DynamicAttributesJson))
                .ToListAsync(cancellationToken)
            : await QueryActiveProductsByIdsAsync(db, ids, cancellationToken);
        var stockIds = products.Select(x => x.Id).Distinct().ToArray();
        var stockRows = await QueryStockRowsByProductIdsAsync(db, stockIds, cancellationToken);
        // Products with no ledger rows get no key here and report 0 through TryGetValue below.
        var stockByProduct = stockRows.ToDictionary(
            x => x.ProductId,
            x => (decimal)x.QuantityMicroUnits / MicroUnit);

        return products.Select(x => new InventoryStockDto(
            x.Id,
            x.Sku,
            x.Name,
            stockByProduct.TryGetValue(x.Id, out var stock) ? stock : 0m)).ToList();
    }

    public async Task<IReadOnlyList<ProductBatchDto>> GetActiveBatchesAsync(
        Guid productId,
        CancellationToken cancellationToken = default)
    {
        // Batch data is served only locally; client mode always returns an empty list.
        if (_settings.IsClientMode)
            return [];

        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var batches = await db.ProductBatches.AsNoTracking()
            .Where(x => x.ProductId == productId)
            .OrderBy(x => x.ExpiryDate)
            .Select(x => new
            {
                x.Id,
                x.BatchNo,
                x.ExpiryDate
            })
            .ToListAsync(cancellationToken);

        if (batches.Count == 0)
            return [];

        // Ledger entries are summed per batch, and entries without a batch are excluded by the
        // filter.
        var stockRows = await db.StockLedgerEntries.AsNoTracking()
            .Where(x => x.ProductId == productId && x.ProductBatchId != null)
            .GroupBy(x => x.ProductBatchId)
            .Select(group => new
            {
                BatchId = group.Key,
                QuantityMicroUnits = group.Sum(x => x.QuantityMicroUnits)
            })
            .ToListAsync(cancellationToken);
        // The grouping key is a nullable Guid. Nulls were filtered out, so ?? only satisfies the
        // key type.
        var stockByBatch = stockRows.ToDictionary(
            x => x.BatchId ?? Guid.Empty,
            x => (decimal)x.QuantityMicroUnits / MicroUnit);

        // Batches keep their expiry order, and only those with positive stock are returned. A
        // batch with no ledger entries counts as 0 and is dropped.
        return batches.Select(x => new ProductBatchDto(
            x.Id,
            x.BatchNo,
            x.ExpiryDate,
            stockByBatch.TryGetValue(x.Id, out var stock) ? stock : 0m)).Where(x => x.StockOnHand > 0m).ToList();
    }

    /// <summary>
    /// Clears every cached search for all keys, so the next search of any kind refetches. Wait
    /// blocks the calling thread until the lock is free.
    /// </summary>
    public void Invalidate()
    {
        _cacheLock.Wait();
        try
        {
            _productCache.Clear();
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    private async Task<IReadOnlyList<ProductCatalogItemDto>> SearchLocalProductsAsync(
        string search,
        int            take,
        CancellationToken cancellationToken)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var query = db.Products.AsNoTracking().Where(x => x.IsActive);

        // A blank search applies no filter and yields the first take active products by name. Any
        // % or _ inside the search text acts as a LIKE wildcard.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var pattern = $"%{search}%";
            query = query.Where(x =>
                EF.Functions.Like(x.Sku, pattern)
                || EF.Functions.Like(x.Name, pattern)
                || (x.PrimaryBarcode != null && EF.Functions.Like(x.PrimaryBarcode, pattern)));
        }

        var products = await query
            .OrderBy(x => x.Name)
            .Take(take)
            .Select(x => new ProductProjection(
                x.Id,
                x.Sku,
                x.PrimaryBarcode,
                x.Name,
                x.BaseUnitId,
                x.DynamicAttributesJson))
            .ToListAsync(cancellationToken);

        return await BuildCatalogItemsAsync(db, products, cancellationToken);
    }

    private static async Task<IReadOnlyList<ProductCatalogItemDto>> BuildCatalogItemsAsync(
        AppDbContext db,
        IReadOnlyList<ProductProjection> products,
        CancellationToken cancellationToken)
    {
        if (products.Count == 0)
            return Array.Empty<ProductCatalogItemDto>();

        var productIds = products.Select(x => x.Id).Distinct().ToArray();
        // All units and all price tiers are loaded, not only those the listed products use.
        var unitSymbols = await db.Units.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Symbol, cancellationToken);

        // Tiers are looked up by name, so two tiers with the same name make ToDictionaryAsync
        // throw.
        var tierIds = await db.PriceTiers.AsNoTracking()
            .ToDictionaryAsync(x => x.Name, x => x.Id, cancellationToken);

        var priceRows = await QueryProductPricesByProductIdsAsync(db, productIds, cancellationToken);

        var stockRows = await QueryStockRowsByProductIdsAsync(db, productIds, cancellationToken);

        var stockByProduct = stockRows.ToDictionary(
            x => x.ProductId,
            x => (decimal)x.QuantityMicroUnits / MicroUnit);

        return products.Select(product =>
        {
            // A tier price takes precedence over the JSON attribute. TryReadDecimal returns 0
            // rather than null, so a product with neither source gets a price of 0 instead of
            // null.
            var retail = GetTierPrice(priceRows, tierIds, product.Id, "Retail") ?? TryReadDecimal(product.DynamicAttributesJson, "retailPrice");
            var wholesale = GetTierPrice(priceRows, tierIds, product.Id, "Wholesale") ?? TryReadDecimal(product.DynamicAttributesJson, "wholesalePrice");
            var distributor = GetTierPrice(priceRows, tierIds, product.Id, "Distributor") ?? TryReadDecimal(product.DynamicAttributesJson, "distributorPrice");
            var isBatchTracked = TryReadBool(product.DynamicAttributesJson, "requiresExpiryDate");

            return new ProductCatalogItemDto(
                product.Id,
                product.Sku,
                product.PrimaryBarcode,
                product.Name,
                unitSymbols.TryGetValue(product.BaseUnitId, out var symbol) ? symbol : "pcs",
                retail,
                wholesale,
                distributor,
                stockByProduct.TryGetValue(product.Id, out var stock) ? stock : 0m,
                isBatchTracked);
        }).ToList();
    }

    private static async Task<List<ProductProjection>> QueryActiveProductsByIdsAsync(
        AppDbContext db,
        IReadOnlyList<Guid> productIds,
        CancellationToken cancellationToken)
    {
        if (productIds.Count == 0)
            return [];

        // For three ids this yields "@productId0, @productId1, @productId2". Each query uses its
        // own prefix.
        var (sql, parameters) = BuildGuidInClause(productIds, "productId");
        // The raw SQL filters deleted and inactive rows itself. EF then composes the ordering and
        // projection on top of it as a subquery.
        return await db.Products
            .FromSqlRaw($"SELECT * FROM Products WHERE IsDeleted = 0 AND IsActive = 1 AND Id IN ({sql})", parameters)
            .AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new ProductProjection(
                x.Id,
                x.Sku,
                x.PrimaryBarcode,
                x.Name,
                x.BaseUnitId,
                x.DynamicAttributesJson))
            .ToListAsync(cancellationToken);
    }

    private static async Task<List<ProductPrice>> QueryProductPricesByProductIdsAsync(
        AppDbContext db,
        IReadOnlyList<Guid> productIds,
        CancellationToken cancellationToken)
    {
        if (productIds.Count == 0)
            return [];

        var (sql, parameters) = BuildGuidInClause(productIds, "priceProductId");
        return await db.ProductPrices
            .FromSqlRaw($"SELECT * FROM ProductPrices WHERE IsDeleted = 0 AND ProductId IN ({sql})", parameters)
            .AsNoTracking()
            .ToListAsync(cancellationToken);
    }

    private static async Task<List<ProductStockRow>> QueryStockRowsByProductIdsAsync(
        AppDbContext db,
        IReadOnlyList<Guid> productIds,
        CancellationToken cancellationToken)
    {
        if (productIds.Count == 0)
            return [];

        var (sql, parameters) = BuildGuidInClause(productIds, "stockProductId");
        // The raw SQL excludes deleted ledger rows, then grouping yields one summed row per
        // product that has entries.
        return await db.StockLedgerEntries
            .FromSqlRaw($"SELECT * FROM StockLedgerEntries WHERE IsDeleted = 0 AND ProductId IN ({sql})", parameters)
            .AsNoTracking()
            .GroupBy(x => x.ProductId)
            .Select(group => new ProductStockRow(group.Key, group.Sum(x => x.QuantityMicroUnits)))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Every value becomes its own named parameter, so the SQL text holds only generated names and
    /// never the Guid values.
    /// </summary>
    private static (string Sql, SqliteParameter[] Parameters) BuildGuidInClause(IReadOnlyList<Guid> values, string parameterPrefix)
    {
        var parameters = new object[values.Count];
        var names = new string[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            var name = $"@{parameterPrefix}{i}";
            names[i] = name;
            parameters[i] = new SqliteParameter(name, values[i]);
        }

        return (string.Join(", ", names), parameters.Cast<SqliteParameter>().ToArray());
    }

    private static decimal? GetTierPrice(
        IReadOnlyList<ProductPrice> prices,
        IReadOnlyDictionary<string, Guid> tierIds,
        Guid productId,
        string tierName)
    {
        if (!tierIds.TryGetValue(tierName, out var tierId))
            return null;

        var price = prices.FirstOrDefault(x => x.ProductId == productId && x.PriceTierId == tierId);
        // Paisa are converted to currency units, so 12,550 becomes 125.50. If several rows match
        // the product and tier, the first one in the list wins.
        return price is null ? null : (decimal)price.PricePaisa / 100m;
    }

    /// <summary>
    /// Yields 0 for blank or malformed JSON, a non-object root, a missing property or a non-numeric
    /// value. Numeric strings parse with invariant culture, so "12.5" gives 12.5 on any locale.
    /// </summary>
    private static decimal TryReadDecimal(string json, string propertyName)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            // TryGetProperty throws on a root that is not an object, such as an array.
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty(propertyName, out var element))
                return 0m;

            return element.ValueKind switch
            {
                JsonValueKind.Number when element.TryGetDecimal(out var number) => number,
                JsonValueKind.String when decimal.TryParse(element.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var text) => text,
                _ => 0m
            };
        }
        catch (JsonException)
        {
            return 0m;
        }
    }

    /// <summary>
    /// Accepts JSON true/false tokens, or strings that bool.TryParse accepts, such as "True" or
    /// "false". Anything else, including malformed JSON, yields false.
    /// </summary>
    private static bool TryReadBool(string json, string propertyName)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty(propertyName, out var element))
                return false;

            return element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(element.GetString(), out var text) => text,
                _ => false
            };
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Carries only the product columns that catalog building and stock reporting read, so queries
    /// select these instead of whole entities.
    /// </summary>
    private sealed record ProductProjection(
        Guid Id,
        string Sku,
        string? PrimaryBarcode,
        string Name,
        Guid BaseUnitId,
        string DynamicAttributesJson);

    /// <summary>
    /// Stores a search result together with the moment after which it must be refetched.
    /// </summary>
    private sealed record CacheEntry(DateTimeOffset ExpiresAt, IReadOnlyList<ProductCatalogItemDto> Items);

    /// <summary>
    /// Holds one product's summed ledger quantity, still in micro-units.
    /// </summary>
    private sealed record ProductStockRow(Guid ProductId, long QuantityMicroUnits);
}
