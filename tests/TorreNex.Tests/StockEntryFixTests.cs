using Microsoft.EntityFrameworkCore;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;
using Xunit;
using static TorreNex.Tests.SalesInventorySeed;

namespace TorreNex.Tests;

public sealed class StockEntryFixTests
{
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
            var entry = await db.StockLedgerEntries.SingleAsync(x => x.ProductId == napa.Id && x.MovementType == "Purchase Receive");
            Assert.Equal("CHALLAN-0042", entry.ReferenceNo);
        }
    }
}
