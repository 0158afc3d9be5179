/*
 * Checks inventory behaviour on the seeded pharmacy data: the intelligence snapshot's low-stock,
 * reorder, movement and dead-stock lists, expiry alerts gated by a feature flag, the HTML barcode
 * sticker sheet, and a ledger reference surviving a database upgraded from a schema without that
 * column. Data goes in either through the sales service or straight into a context from
 * app.CreateDb. Each later read uses a new context, so it sees only saved rows.
 */
using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Inventory;
using TorreNex.Application.Printing;
using TorreNex.Application.Sync;
using TorreNex.Domain.Configuration;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using Xunit;
using static TorreNex.Tests.SalesInventorySeed;

namespace TorreNex.Tests;

public sealed class InventoryTests
{
    [Fact]
    public async Task Stock_intelligence_finds_low_stock_with_its_reorder_quantity_and_dead_stock()
    {
        await using var app = await TestApp.StartAsync();
        await SeedPharmacyAsync(app);
        var sales = app.Get<ISalesSyncService>();
        var napa = await ProductAsync(app, NapaSku);
        var sergel = await ProductAsync(app, SergelSku);
        var fenadin = await ProductAsync(app, FenadinSku);
        // The NapaSku product sells 16 of its 20 now, leaving 4. The other two sales are
        // back-dated so they land in different movement windows.
        Assert.True((await sales.PostPosSaleAsync(Sale(napa, 16m, 15m))).Accepted);
        Assert.True((await sales.PostPosSaleAsync(Sale(sergel, 1m, 7m, invoiceDateUtc: DateTime.UtcNow.AddDays(-60)))).Accepted);
        Assert.True((await sales.PostPosSaleAsync(Sale(fenadin, 1m, 8m, invoiceDateUtc: DateTime.UtcNow.AddDays(-120)))).Accepted);

        var snapshot = await app.Get<IInventoryIntelligenceService>().BuildSnapshotAsync();

        // Reorder level 5 with 4 left; 16 sold in 30 days: max(2 x 5, 5 + 14 x 16 / 30) - 4, rounded up.
        var low = Assert.Single(snapshot.LowStockAlerts);
        Assert.Equal((NapaSku, 4m, 5m, "Low"), (low.Sku, low.StockOnHand, low.ReorderLevel, low.Severity));
        var recommendation = Assert.Single(snapshot.PurchaseRecommendations);
        Assert.Equal((NapaSku, 9m), (recommendation.Sku, recommendation.RecommendedQuantity));
        Assert.Equal(NapaSku, Assert.Single(snapshot.FastMovingItems).Sku);
        // Fenadin last sold 120 days ago, past the 90-day dead-stock window; Sergel 60 days ago,
        // outside the 30-day velocity window but inside the dead-stock one.
        Assert.Equal(1, snapshot.DeadStockCount);
        // ToDictionary throws on a repeated key, so this also shows that each SKU appears once in
        // the slow-moving list.
        var movement = snapshot.SlowMovingItems.ToDictionary(x => x.Sku, x => x.MovementClass);
        Assert.Equal(("Dead", "Slow"), (movement[FenadinSku], movement[SergelSku]));
    }

    [Fact]
    public async Task A_batch_expiring_within_the_window_is_an_expiry_alert_only_while_expiry_tracking_is_on()
    {
        await using var app = await TestApp.StartAsync();
        await SeedPharmacyAsync(app);
        var fenadin = await ProductAsync(app, FenadinSku);
        await using (var db = app.CreateDb())
        {
            foreach (var (batchNo, days) in new[] { ("FEN-SOON", 10), ("FEN-LATER", 60) })
            {
                // The ledger row below takes batch.Id before SaveChangesAsync, so the link relies
                // on the id being set when the batch object is created.
                var batch = new ProductBatch { ProductId = fenadin.Id, BatchNo = batchNo, ExpiryDate = DateOnly.FromDateTime(DateTime.Today.AddDays(days)) };
                db.ProductBatches.Add(batch);
                // Each batch gets 5 units, because quantities are stored in millionths of a unit
                // (5_000_000 is 5).
                db.StockLedgerEntries.Add(new StockLedgerEntry
                {
                    OccurredAtUtc = DateTime.UtcNow,
                    ProductId = fenadin.Id,
                    ProductBatchId = batch.Id,
                    QuantityMicroUnits = 5_000_000,
                    UnitCostPaisa = 640,
                    MovementType = "Purchase Receive"
                });
            }

            // Expiry alerts need this flag on. Later the same row is found with SingleAsync and
            // switched off.
            db.FeatureFlags.Add(new FeatureFlag { Key = FeatureKey.ExpiryDateTracking, IsEnabled = true, OptionsJson = "{}" });
            await db.SaveChangesAsync();
        }

        var intelligence = app.Get<IInventoryIntelligenceService>();
        var alert = Assert.Single((await intelligence.BuildSnapshotAsync()).ExpiryAlerts);
        // Only the batch 10 days out is inside the alert window; the one 60 days out is not. Stock
        // is reported per batch, as 5.
        Assert.Equal(("FEN-SOON", 10, 5m, "Near expiry"), (alert.BatchNo, alert.DaysToExpire, alert.BatchStock, alert.Severity));

        await using (var db = app.CreateDb())
        {
            (await db.FeatureFlags.SingleAsync(x => x.Key == FeatureKey.ExpiryDateTracking)).IsEnabled = false;
            await db.SaveChangesAsync();
        }

        // The same service instance is asked again, so a new snapshot reads the flag afresh and
        // drops both the alerts and the risk count.
        var snapshot = await intelligence.BuildSnapshotAsync();
        Assert.Empty(snapshot.ExpiryAlerts);
        Assert.Equal(0, snapshot.ExpiryRiskCount);
    }

    [Fact]
    public async Task The_barcode_sticker_sheet_carries_each_product_as_many_times_as_the_copies_asked()
    {
        await using var app = await TestApp.StartAsync();

        // Three copies of NapaSku and two of SergelSku give five labels, which fit in the 3 by 8
        // grid of 24 per sheet.
        var sheet = await app.Get<IPrintingService>().GenerateBarcodeStickerSheetAsync(new BarcodeStickerDocument(
            "Rahman Pharmacy",
            [
                new BarcodeStickerItemDocument(NapaSku, "Napa Extend 665mg", "894110012345", 15m, 3),
                new BarcodeStickerItemDocument(SergelSku, "Sergel 20mg", "894110012346", 7m, 2)
            ],
            Columns: 3,
            Rows: 8));

        var html = await File.ReadAllTextAsync(sheet.OutputPath);
        Assert.Equal(5, Count(html, "<div class=\"label\">"));
        foreach (var (sku, name, barcode, price, copies) in new[]
        {
            (NapaSku, "Napa Extend 665mg", "894110012345", 15m, 3),
            (SergelSku, "Sergel 20mg", "894110012346", 7m, 2)
        })
        {
            // Each field is matched with the characters around it, so only whole fields are
            // counted. The barcode sits between asterisks, and the expected price text is built
            // with N2 under the current culture.
            Assert.Equal(copies, Count(html, $"SKU: {sku}<"));
            Assert.Equal(copies, Count(html, $">{name}<"));
            Assert.Equal(copies, Count(html, $">*{barcode}*<"));
            Assert.Equal(copies, Count(html, $">BDT {price:N2}<"));
        }
    }

    [Fact]
    public async Task A_stock_entry_keeps_its_reference_number_also_on_a_database_from_before_the_column()
    {
        await using var app = await TestApp.StartAsync();
        await SeedPharmacyAsync(app);
        var napa = await ProductAsync(app, NapaSku);
        await using (var db = app.CreateDb())
        {
            // The shape of an installed database whose ledger has no reference column yet.
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE StockLedgerEntries DROP COLUMN ReferenceNo");
            // EnsureCreatedAsync leaves an existing database as it is, so the column stays missing
            // until the schema upgrader adds it. Running the upgrader again after the static seed
            // shows it must not fail once the column exists.
            await db.Database.EnsureCreatedAsync();
            await DatabaseSchemaUpgrader.ApplySafeUpgradesAsync(db);
            await DatabaseSeeder.SeedStaticDataAsync(db);
            await DatabaseSchemaUpgrader.ApplySafeUpgradesAsync(db);
        }

        // Written as StockEntryViewModel.SaveAsync writes a Purchase Receive with a reference.
        await using (var db = app.CreateDb())
        {
            db.StockLedgerEntries.Add(new StockLedgerEntry
            {
                OccurredAtUtc = DateTime.UtcNow,
                ProductId = napa.Id,
                QuantityMicroUnits = 12_000_000,
                UnitCostPaisa = 1_000,
                MovementType = "Purchase Receive",
                SourceDocumentType = "ManualStockEntryReference",
                ReferenceNo = "CHALLAN-0042"
            });
            await db.SaveChangesAsync();
        }

        await using (var db = app.CreateDb())
        {
            // A fresh context reads the row back from the database, so the reference must have
            // been stored and not just kept on a tracked object.
            var entry = await db.StockLedgerEntries.SingleAsync(x => x.ProductId == napa.Id && x.MovementType == "Purchase Receive");
            Assert.Equal("CHALLAN-0042", entry.ReferenceNo);
        }
    }

    /// <summary>
    /// Splitting on the marker gives one more piece than there are matches, so subtracting one
    /// counts the occurrences; for example, two matches give three pieces.
    /// </summary>
    private static int Count(string text, string value) => text.Split(value).Length - 1;
}
