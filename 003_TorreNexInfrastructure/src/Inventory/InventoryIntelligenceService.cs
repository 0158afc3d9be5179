/*
 * Builds a read-only inventory health snapshot covering low-stock alerts, purchase suggestions,
 * sales velocity and, when its feature flag is on, batch expiry alerts. BuildSnapshotAsync opens
 * one database context, loads lookups, active products, their stock ledger rows and posted sales
 * aggregates, and then classifies each product in memory. CreateStockSummary,
 * ResolveRecommendedQuantity and ClassifyMovement turn those raw figures into per-product values.
 * BuildExpiryAlertsAsync reuses the already loaded stock rows and products with the same context.
 * Quantities are held as integer millionths and costs as integer paisa until they are converted to
 * decimals for output.
 */
using TorreNex.Application.Abstractions;
using TorreNex.Application.Inventory;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace TorreNex.Infrastructure.Inventory;

public sealed class InventoryIntelligenceService(
    IDbContextFactory<AppDbContext> dbContextFactory,
    IFeatureGate featureGate) : IInventoryIntelligenceService
{
    /// <summary>
    /// Scale between stored integer quantities and whole units: 2,500,000 micro-units is 2.5 units.
    /// </summary>
    private const int MicroUnit = 1_000_000;

    public async Task<InventoryIntelligenceSnapshot> BuildSnapshotAsync(
        InventoryIntelligenceOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // With no options given, four positional defaults are used, and every threshold below
        // reads from this one instance.
        options ??= new InventoryIntelligenceOptions(30, 30, 90, 250);
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var featureSnapshot = await featureGate.GetSnapshotAsync(cancellationToken);
        // Expiry tracking counts as enabled only when the key is present and its value is true. A
        // missing key leaves it off.
        var expiryEnabled = featureSnapshot.TryGetValue(FeatureKey.ExpiryDateTracking, out var enabled) && enabled;

        // Both lookups are loaded in full so that names and symbols resolve in memory instead of
        // through per-product queries.
        var categoriesById = await db.Categories.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
        var unitsById = await db.Units.AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Symbol, cancellationToken);

        // Only active products are considered, and their IDs bound every later query, so inactive
        // products never show up in any section.
        var products = await db.Products.AsNoTracking()
            .Where(x => x.IsActive)
            .Select(x => new ProductProjection(
                x.Id,
                x.Sku,
                x.Name,
                x.CategoryId,
                x.BaseUnitId,
                x.DynamicAttributesJson))
            .ToListAsync(cancellationToken);
        var productIds = products.Select(x => x.Id).ToList();

        // All ledger rows are pulled unsummed. The per-product totals come from them, and so do
        // the per-batch totals in the expiry step.
        var stockRows = await db.StockLedgerEntries.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .Select(x => new StockProjection(
                x.ProductId,
                x.ProductBatchId,
                x.QuantityMicroUnits,
                x.UnitCostPaisa))
            .ToListAsync(cancellationToken);

        // The window starts at UTC midnight, so with 30 days it covers the last 30 whole days plus
        // today so far.
        var salesWindowStartUtc = DateTime.UtcNow.Date.AddDays(-options.SalesVelocityDays);
        // Sums posted quantities per product inside the window. Products with no such sales have
        // no entry, and later lookups treat that as zero.
        var soldRows = await db.SalesInvoiceLines.AsNoTracking()
            .Where(line => productIds.Contains(line.ProductId)
                && line.SalesInvoice.Status == "Posted"
                && line.SalesInvoice.InvoiceDateUtc >= salesWindowStartUtc)
            .GroupBy(line => line.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                SoldMicroUnits = g.Sum(line => line.QuantityMicroUnits),
                LastSoldAtUtc = g.Max(line => line.SalesInvoice.InvoiceDateUtc)
            })
            .ToDictionaryAsync(x => x.ProductId, x => (x.SoldMicroUnits, x.LastSoldAtUtc), cancellationToken);

        // Unlike the windowed query, this one spans all posted sales. A product sold only before
        // the window still gets a last-sold date and is not mistaken for never sold.
        var lastSoldRows = await db.SalesInvoiceLines.AsNoTracking()
            .Where(line => productIds.Contains(line.ProductId) && line.SalesInvoice.Status == "Posted")
            .GroupBy(line => line.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                LastSoldAtUtc = g.Max(line => (DateTime?)line.SalesInvoice.InvoiceDateUtc)
            })
            .ToDictionaryAsync(x => x.ProductId, x => x.LastSoldAtUtc, cancellationToken);

        var stockByProduct = stockRows
            .GroupBy(x => x.ProductId)
            .ToDictionary(x => x.Key, CreateStockSummary);

        var lowStock = new List<LowStockAlertItem>();
        var recommendations = new List<PurchaseRecommendationItem>();
        var velocity = new List<StockVelocityItem>();

        foreach (var product in products)
        {
            var attributes = ProductAttributes.FromJson(product.DynamicAttributesJson);
            // A product with no ledger rows gets zero quantity and zero cost, which makes it out
            // of stock.
            var stock = stockByProduct.TryGetValue(product.Id, out var existingStock)
                ? existingStock
                : StockSummary.Empty;
            // Paisa are hundredths of the currency unit, so 11,050 paisa becomes 110.50.
            var quantityOnHand = stock.QuantityMicroUnits / (decimal)MicroUnit;
            var averageCost = stock.AverageCostPaisa / 100m;
            var reorderLevel = attributes.ReorderLevel;
            // A null category, or one missing from the lookup, falls back to "Uncategorized". An
            // unknown unit falls back to "-".
            var categoryName = product.CategoryId is { } categoryId && categoriesById.TryGetValue(categoryId, out var name)
                ? name
                : "Uncategorized";
            var unitSymbol = unitsById.TryGetValue(product.BaseUnitId, out var symbol) ? symbol : "-";

            // A reorder level of zero or less, including one that is missing or unparsable in the
            // JSON, switches off low-stock alerting for the product.
            if (reorderLevel > 0 && quantityOnHand <= reorderLevel)
            {
                var shortage = Math.Max(0, reorderLevel - quantityOnHand);
                // With a reorder level of 10, stock of 0 is "Out of stock", 4 is "Critical"
                // because it is at or below 5, and 6 is "Low".
                var severity = quantityOnHand <= 0
                    ? "Out of stock"
                    : quantityOnHand <= reorderLevel / 2m ? "Critical" : "Low";
                lowStock.Add(new LowStockAlertItem(
                    product.Id,
                    product.Sku,
                    product.Name,
                    categoryName,
                    unitSymbol,
                    quantityOnHand,
                    reorderLevel,
                    shortage,
                    averageCost,
                    quantityOnHand * averageCost,
                    severity));

                // The daily rate passed here is the windowed sum divided by the window length,
                // matching averageDailySales below. Max(1, …) guards against a zero window.
                var recommendedQuantity = ResolveRecommendedQuantity(
                    attributes,
                    reorderLevel,
                    quantityOnHand,
                    soldRows.TryGetValue(product.Id, out var sold)
                        ? sold.SoldMicroUnits / (decimal)MicroUnit / Math.Max(1, options.SalesVelocityDays)
                        : 0m);

                // Every low-stock product also gets a recommendation, so the two lists always have
                // the same length before truncation.
                recommendations.Add(new PurchaseRecommendationItem(
                    product.Id,
                    product.Sku,
                    product.Name,
                    unitSymbol,
                    quantityOnHand,
                    reorderLevel,
                    recommendedQuantity,
                    averageCost,
                    recommendedQuantity * averageCost,
                    severity == "Out of stock" ? "Out of stock" : "Below reorder level"));
            }

            var soldQuantity = soldRows.TryGetValue(product.Id, out var soldWindow)
                ? soldWindow.SoldMicroUnits / (decimal)MicroUnit
                : 0m;
            // For example, 12 units over 30 days gives 0.4 per day, and with 8 on hand daysCover
            // is 20. With no sales, cover is reported as 0 rather than infinite.
            var averageDailySales = soldQuantity / Math.Max(1, options.SalesVelocityDays);
            var daysCover = averageDailySales <= 0 ? 0m : quantityOnHand / averageDailySales;
            DateTime? lastSoldAtUtc = lastSoldRows.TryGetValue(product.Id, out var lastSoldAt) ? lastSoldAt : null;
            // A product never sold gets int.MaxValue, which is at least any DeadStockDays. If it
            // still has stock it is classed "Dead".
            var daysSinceLastSale = lastSoldAtUtc is null
                ? int.MaxValue
                : (int)Math.Floor((DateTime.UtcNow - lastSoldAtUtc.Value).TotalDays);
            var movementClass = ClassifyMovement(quantityOnHand, soldQuantity, averageDailySales, daysSinceLastSale, options);

            velocity.Add(new StockVelocityItem(
                product.Id,
                product.Sku,
                product.Name,
                categoryName,
                unitSymbol,
                quantityOnHand,
                soldQuantity,
                averageDailySales,
                daysCover,
                lastSoldAtUtc,
                movementClass));
        }

        // The expiry step runs only with the flag on. Otherwise the list is empty and both expiry
        // counts are zero.
        var expiryAlerts = expiryEnabled
            ? await BuildExpiryAlertsAsync(db, stockRows, products, options, cancellationToken)
            : [];

        // All counts come from the full lists. Only the row sections are cut to MaxRowsPerSection,
        // so counts can exceed the rows shown.
        return new InventoryIntelligenceSnapshot(
            GeneratedAtUtc: DateTime.UtcNow,
            TotalActiveProducts: products.Count,
            LowStockCount: lowStock.Count,
            OutOfStockCount: lowStock.Count(x => x.Severity == "Out of stock"),
            ExpiredBatchCount: expiryAlerts.Count(x => x.Severity == "Expired"),
            ExpiryRiskCount: expiryAlerts.Count(x => x.Severity != "Expired"),
            SlowMovingCount: velocity.Count(x => x.MovementClass == "Slow"),
            DeadStockCount: velocity.Count(x => x.MovementClass == "Dead"),
            SuggestedPurchaseValue: recommendations.Sum(x => x.EstimatedCost),
            LowStockAlerts: lowStock
                .OrderBy(x => x.Severity == "Out of stock" ? 0 : x.Severity == "Critical" ? 1 : 2)
                .ThenByDescending(x => x.ShortageQuantity)
                .Take(options.MaxRowsPerSection)
                .ToList(),
            ExpiryAlerts: expiryAlerts
                .OrderBy(x => x.DaysToExpire ?? int.MaxValue)
                .ThenBy(x => x.ProductName)
                .Take(options.MaxRowsPerSection)
                .ToList(),
            FastMovingItems: velocity
                .Where(x => x.MovementClass == "Fast")
                .OrderByDescending(x => x.SoldQuantity)
                .ThenBy(x => x.ProductName)
                .Take(options.MaxRowsPerSection)
                .ToList(),
            SlowMovingItems: velocity
                .Where(x => x.MovementClass is "Slow" or "Dead")
                .OrderByDescending(x => x.StockOnHand)
                .ThenBy(x => x.ProductName)
                .Take(options.MaxRowsPerSection)
                .ToList(),
            PurchaseRecommendations: recommendations
                .OrderByDescending(x => x.EstimatedCost)
                .ThenBy(x => x.ProductName)
                .Take(options.MaxRowsPerSection)
                .ToList());
    }

    private static async Task<IReadOnlyList<ExpiryAlertItem>> BuildExpiryAlertsAsync(
        AppDbContext db,
        IReadOnlyList<StockProjection> stockRows,
        IReadOnlyList<ProductProjection> products,
        InventoryIntelligenceOptions options,
        CancellationToken cancellationToken)
    {
        var productsById = products.ToDictionary(x => x.Id);
        // Ledger rows with no batch are left out. Summing the rest gives the remaining quantity
        // per batch, and only batches with a positive balance are checked for expiry.
        var stockByBatch = stockRows
            .Where(x => x.ProductBatchId.HasValue)
            .GroupBy(x => x.ProductBatchId!.Value)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.QuantityMicroUnits) / (decimal)MicroUnit);
        var watchedBatchIds = stockByBatch
            .Where(x => x.Value > 0)
            .Select(x => x.Key)
            .ToList();

        // Returning early skips a query with an empty ID list.
        if (watchedBatchIds.Count == 0)
        {
            return [];
        }

        // This uses the local date, unlike the UTC dates in the sales logic. Already-expired
        // batches pass the upper-bound filter too, so they are reported.
        var maxExpiryDate = DateOnly.FromDateTime(DateTime.Today.AddDays(options.NearExpiryDays));
        var batchRows = await db.ProductBatches.AsNoTracking()
            .Where(x => watchedBatchIds.Contains(x.Id)
                && x.ExpiryDate != null
                && x.ExpiryDate <= maxExpiryDate)
            .Select(x => new
            {
                x.Id,
                x.ProductId,
                x.BatchNo,
                x.ExpiryDate
            })
            .ToListAsync(cancellationToken);

        var today = DateOnly.FromDateTime(DateTime.Today);
        var alerts = new List<ExpiryAlertItem>();
        foreach (var batch in batchRows)
        {
            // Batches whose product is not among the active ones are skipped.
            if (!productsById.TryGetValue(batch.ProductId, out var product))
            {
                continue;
            }

            int? daysToExpire = batch.ExpiryDate is { } expiryDate
                ? expiryDate.DayNumber - today.DayNumber
                : null;
            // A batch expiring in 7 days is "Critical", one expiring in 8 is "Near expiry", and
            // one that expired yesterday (-1) is "Expired". A null value would fall to "Near
            // expiry", but the query has already excluded null dates.
            var severity = daysToExpire switch
            {
                < 0 => "Expired",
                <= 7 => "Critical",
                _ => "Near expiry"
            };

            alerts.Add(new ExpiryAlertItem(
                product.Id,
                batch.Id,
                product.Sku,
                product.Name,
                batch.BatchNo,
                batch.ExpiryDate,
                daysToExpire,
                stockByBatch.TryGetValue(batch.Id, out var quantity) ? quantity : 0m,
                severity));
        }

        return alerts;
    }

    /// <summary>
    /// Returns net quantity and quantity-weighted unit cost. A net quantity of zero or less skips
    /// the division and reports cost 0.
    /// </summary>
    private static StockSummary CreateStockSummary(IEnumerable<StockProjection> rows)
    {
        var list = rows.ToList();
        var quantity = list.Sum(x => x.QuantityMicroUnits);
        if (quantity <= 0)
        {
            return new StockSummary(quantity, 0);
        }

        // For example, 2,000,000 micro-units at 100 paisa plus 1,000,000 at 130 gives 330,000,000
        // / 3,000,000 = 110 paisa. Negative ledger rows lower both the numerator and the
        // denominator.
        var weightedCost = decimal.ToInt64(decimal.Round(
            list.Sum(x => x.QuantityMicroUnits * (decimal)x.UnitCostPaisa) / quantity,
            MidpointRounding.AwayFromZero));
        return new StockSummary(quantity, weightedCost);
    }

    private static decimal ResolveRecommendedQuantity(
        ProductAttributes attributes,
        decimal reorderLevel,
        decimal stockOnHand,
        decimal averageDailySales)
    {
        // An explicit reorder quantity is returned as is, ignoring current stock and sales.
        if (attributes.ReorderQuantity > 0)
        {
            return attributes.ReorderQuantity;
        }

        // The target is the larger of double the reorder level and reorder level plus 14 days of
        // sales. For reorder 10, 1.5 per day and stock 3, that is max(20, 31) = 31, so 28 is
        // ordered. The result is rounded up and never negative.
        var targetLevel = Math.Max(reorderLevel * 2m, reorderLevel + (averageDailySales * 14m));
        return Math.Max(0m, Math.Ceiling(targetLevel - stockOnHand));
    }

    private static string ClassifyMovement(
        decimal stockOnHand,
        decimal soldQuantity,
        decimal averageDailySales,
        int daysSinceLastSale,
        InventoryIntelligenceOptions options)
    {
        // The checks run in order, so an out-of-stock item is "Out" even if it sold recently, and
        // a dead item is never "Slow".
        if (stockOnHand <= 0)
        {
            return "Out";
        }

        if (daysSinceLastSale >= options.DeadStockDays)
        {
            return "Dead";
        }

        if (soldQuantity <= 0 || averageDailySales <= 0)
        {
            return "Slow";
        }

        // Selling at least 1 per day, or at least 10 units in the window, counts as fast. Over 30
        // days, 12 sold is "Fast" and 6 sold is "Normal".
        return averageDailySales >= 1m || soldQuantity >= 10m ? "Fast" : "Normal";
    }

    private sealed record ProductProjection(
        Guid Id,
        string Sku,
        string Name,
        Guid? CategoryId,
        Guid BaseUnitId,
        string DynamicAttributesJson);

    private sealed record StockProjection(
        Guid ProductId,
        Guid? ProductBatchId,
        long QuantityMicroUnits,
        long UnitCostPaisa);

    private sealed record SalesProjection(
        Guid ProductId,
        long QuantityMicroUnits,
        DateTime InvoiceDateUtc);

    private sealed record StockSummary(long QuantityMicroUnits, long AverageCostPaisa)
    {
        public static StockSummary Empty { get; } = new(0, 0);
    }

    private sealed record ProductAttributes(decimal ReorderLevel, decimal ReorderQuantity)
    {
        /// <summary>
        /// Blank or null JSON is parsed as an empty object, and malformed JSON gives zeros, so one
        /// bad product never aborts the snapshot.
        /// </summary>
        public static ProductAttributes FromJson(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
                return new ProductAttributes(
                    TryReadDecimal(document.RootElement, "reorderLevel"),
                    TryReadDecimal(document.RootElement, "reorderQuantity"));
            }
            catch (JsonException)
            {
                return new ProductAttributes(0, 0);
            }
        }

        private static decimal TryReadDecimal(JsonElement root, string propertyName)
        {
            // TryGetProperty throws on a root that is not an object, such as an array.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(propertyName, out var property))
            {
                return 0;
            }

            // Accepts numbers that fit a decimal and numeric strings parsed with the current
            // culture. Anything else reads as 0, which turns off the matching behaviour.
            return property.ValueKind switch
            {
                JsonValueKind.Number when property.TryGetDecimal(out var value) => value,
                JsonValueKind.String when decimal.TryParse(property.GetString(), out var value) => value,
                _ => 0
            };
        }
    }
}
