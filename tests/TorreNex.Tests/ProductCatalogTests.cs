/*
 * Checks product catalogue search and lookup on the seeded pharmacy data. Also checks how a
 * product's price tiers and attribute JSON combine into a search result, which is cached until
 * Invalidate is called.
 */
using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Inventory;
using TorreNex.Application.Sync;
using TorreNex.Domain.Inventory;
using Xunit;
using static TorreNex.Tests.SalesInventorySeed;

namespace TorreNex.Tests;

public sealed class ProductCatalogTests
{
    [Fact]
    public async Task Search_finds_by_sku_name_or_barcode()
    {
        await using var app = await TestApp.StartAsync();
        await SeedPharmacyAsync(app);
        // Attributes that are valid JSON but no object read as none, in the catalogue and in stock
        // intelligence alike.
        await using (var db = app.CreateDb())
        {
            (await db.Products.SingleAsync(x => x.Sku == SergelSku)).DynamicAttributesJson = "[1, 2]";
            await db.SaveChangesAsync();
        }

        // All three seeded products still count as active, so the array attributes on SergelSku
        // did not throw or drop the product.
        Assert.Equal(3, (await app.Get<IInventoryIntelligenceService>().BuildSnapshotAsync()).TotalActiveProducts);
        var catalog = app.Get<IProductCatalogService>();

        Assert.Equal(SergelSku, Assert.Single(await catalog.SearchProductsAsync("SERGEL-20")).Sku);
        Assert.Equal(FenadinSku, Assert.Single(await catalog.SearchProductsAsync("fenadin")).Sku);
        // The barcode finds NapaSku both through free-text search and through the exact
        // SKU-or-barcode lookup.
        Assert.Equal(NapaSku, Assert.Single(await catalog.SearchProductsAsync("894110012345")).Sku);
        Assert.Equal(NapaSku, (await catalog.FindBySkuOrBarcodeAsync("894110012345"))?.Sku);
        Assert.Equal(SergelSku, (await catalog.FindBySkuOrBarcodeAsync("rx-sergel-20"))?.Sku);
    }

    [Fact]
    public async Task A_tier_price_overrides_the_product_own_price_and_the_cache_renews_after_invalidate()
    {
        await using var app = await TestApp.StartAsync();
        await SeedPharmacyAsync(app);
        var napa = await ProductAsync(app, NapaSku);
        await using (var db = app.CreateDb())
        {
            // The demo product has Retail and Wholesale tier rows but no Distributor row.
            var tracked = await db.Products.FindAsync(napa.Id);
            // The Retail and Wholesale tier rows win over the 99 and 88 here, giving 15 and 12.
            // The 11.5 is used because no Distributor row exists, and requiresExpiryDate marks the
            // product as batch tracked.
            tracked!.DynamicAttributesJson = """{"retailPrice": 99, "wholesalePrice": 88, "distributorPrice": 11.5, "requiresExpiryDate": true}""";
            await db.SaveChangesAsync();
        }

        var catalog = app.Get<IProductCatalogService>();
        var item = Assert.Single(await catalog.SearchProductsAsync("Napa"));
        Assert.Equal((15m, 12m, 11.5m, 20m), (item.RetailPrice, item.WholesalePrice, item.DistributorPrice, item.StockOnHand));
        Assert.True(item.IsBatchTracked);

        await using (var db = app.CreateDb())
        {
            db.StockLedgerEntries.Add(new StockLedgerEntry
            {
                OccurredAtUtc = DateTime.UtcNow,
                ProductId = napa.Id,
                QuantityMicroUnits = 5_000_000,
                UnitCostPaisa = 1200,
                MovementType = "Purchase Receive"
            });
            await db.SaveChangesAsync();
        }

        // The first search filled the cache, so the 5 new units stay hidden until Invalidate;
        // after that, 20 becomes 25.
        Assert.Equal(20m, Assert.Single(await catalog.SearchProductsAsync("Napa")).StockOnHand);
        catalog.Invalidate();
        Assert.Equal(25m, Assert.Single(await catalog.SearchProductsAsync("Napa")).StockOnHand);
    }
}
