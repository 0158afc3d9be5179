/*
 * Fills an existing database with sample products, prices, opening stock and customers chosen by a
 * business-type string. SeedIndustryDataAsync requires a unit and a "Retail" price tier to exist
 * first. It takes its sample list from GetSamplesForIndustry, and for each sample whose SKU is not
 * yet stored it creates the category if needed, then the product, its tier prices and an opening
 * stock entry. Products found by SKU are skipped, and customers are added only when that table is
 * empty, so repeated runs add nothing twice.
 */
using TorreNex.Domain.Commercial;
using TorreNex.Domain.Inventory;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace TorreNex.Infrastructure.Persistence;

public static class DemoDataSeeder
{
    /// <summary>
    /// Prices are whole paisa; the seeder divides by 100 to get decimal amounts, so 1500 becomes
    /// 15.00.
    /// </summary>
    private record DemoProductSample(string Name, string Sku, string Barcode, string CategoryName, long RetailPricePaisa, long WholesalePricePaisa);

    /// <summary>
    /// Saves in several steps rather than once: each new category and product is saved immediately
    /// so its Id is populated before being used as a foreign key. The prices and stock entry added
    /// for one product are written by the next product's save or by the final save. A failure
    /// partway leaves the earlier products already committed.
    /// </summary>
    public static async Task SeedIndustryDataAsync(AppDbContext db, string businessType, CancellationToken cancellationToken = default)
    {
        // Get default units and pricing tiers first
        var pcsUnit = await db.Units.FirstOrDefaultAsync(x => x.Symbol == "pcs", cancellationToken)
                      ?? await db.Units.FirstOrDefaultAsync(cancellationToken);
        
        // The wholesale tier is optional; only the retail tier is required below.
        var retailTier = await db.PriceTiers.FirstOrDefaultAsync(x => x.Name == "Retail", cancellationToken);
        var wholesaleTier = await db.PriceTiers.FirstOrDefaultAsync(x => x.Name == "Wholesale", cancellationToken);

        // With no unit at all or no Retail tier, nothing is seeded, not even customers.
        if (pcsUnit is null || retailTier is null)
        {
            return; // Seed default tables first
        }

        // An unknown business type yields an empty list, and this return also skips customer
        // seeding.
        var samples = GetSamplesForIndustry(businessType);
        if (!samples.Any())
        {
            return;
        }

        foreach (var sample in samples)
        {
            // An existing product is left as it is, and no prices or stock are added for it.
            if (await db.Products.AnyAsync(x => x.Sku == sample.Sku, cancellationToken))
            {
                continue;
            }

            // Categories are matched by exact name and created on first use, so samples that share
            // a category reuse one row.
            var category = await db.Categories.FirstOrDefaultAsync(x => x.Name == sample.CategoryName, cancellationToken);
            if (category is null)
            {
                category = new Category { Name = sample.CategoryName };
                db.Categories.Add(category);
                await db.SaveChangesAsync(cancellationToken);
            }

            // Unit cost is 80% of retail, truncated toward zero: 1500 paisa gives 1200.
            var unitCostPaisa = (long)(sample.RetailPricePaisa * 0.8m);
            // DynamicAttributesJson holds cost and mrp in decimal currency units, not paisa: a
            // retail price of 1500 gives mrp 15 and cost 12, with a reorder level of 5.
            var product = new Product
            {
                Name = sample.Name,
                Sku = sample.Sku,
                PrimaryBarcode = sample.Barcode,
                CategoryId = category.Id,
                BaseUnitId = pcsUnit.Id,
                IsActive = true,
                DynamicAttributesJson = JsonSerializer.Serialize(new { 
                    cost = unitCostPaisa / 100m, 
                    mrp = (decimal)sample.RetailPricePaisa / 100m,
                    reorderLevel = 5 
                })
            };

            db.Products.Add(product);
            await db.SaveChangesAsync(cancellationToken);

            db.ProductPrices.Add(new ProductPrice {
                ProductId = product.Id, 
                PriceTierId = retailTier.Id, 
                PricePaisa = sample.RetailPricePaisa
            });

            // Without a Wholesale tier, the sample's wholesale price is dropped.
            if (wholesaleTier is not null)
            {
                db.ProductPrices.Add(new ProductPrice {
                    ProductId = product.Id, 
                    PriceTierId = wholesaleTier.Id, 
                    PricePaisa = sample.WholesalePricePaisa
                });
            }

            // Quantities are in micro-units (1 unit = 1,000,000), so 20000000 is 20 units.
            db.StockLedgerEntries.Add(new StockLedgerEntry
            {
                OccurredAtUtc = DateTime.UtcNow,
                ProductId = product.Id,
                QuantityMicroUnits = 20000000L, // 20 units opening balance
                MovementType = "Opening Balance",
                UnitCostPaisa = unitCostPaisa
            });
        }

        // Seed sample customers
        if (!await db.Customers.AnyAsync(cancellationToken))
        {
            // Credit limits follow the same paisa convention, so 500000 is 5000.00.
            var customers = new List<Customer>
            {
                new Customer { Name = "Arif Hossain", Phone = "01711223344", Address = "Dhaka, Bangladesh", CreditLimitPaisa = 500000 },
                new Customer { Name = "Sultana Razia", Phone = "01811223344", Address = "Chittagong, Bangladesh", CreditLimitPaisa = 1000000 },
                new Customer { Name = "Modhu Enterprise", Phone = "01911223344", Address = "Sylhet, Bangladesh", CreditLimitPaisa = 5000000 }
            };
            db.Customers.AddRange(customers);
        }

        // This save also writes the last product's prices and stock entry, which no later product
        // save covers.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the samples for one of five fixed business-type names, matched exactly and
    /// case-sensitively; any other value yields an empty list.
    /// </summary>
    private static List<DemoProductSample> GetSamplesForIndustry(string industry)
    {
        // "Custom" combines the five lists by recursing on each name, then keeps the first sample
        // for each SKU so a repeated SKU is seeded only once.
        if (industry == "Custom")
        {
            var allIndustries = new[] { "Pharmacy", "Supermarket", "Electronics", "Sanitary & Hardware", "Warehouse / Wholesale" };
            return allIndustries.SelectMany(GetSamplesForIndustry)
                                .GroupBy(x => x.Sku)
                                .Select(g => g.First())
                                .ToList();
        }

        switch (industry)
        {
            case "Pharmacy":
                return new List<DemoProductSample>
                {
                    new("Napa Extend 665mg", "RX-NAPA-EXT", "894110012345", "Tablet", 1500L, 1200L),
                    new("Sergel 20mg", "RX-SERGEL-20", "894110012346", "Capsule", 700L, 600L),
                    new("Fenadin 120mg", "RX-FENA-120", "894110012347", "Tablet", 800L, 700L)
                };

            case "Supermarket":
                return new List<DemoProductSample>
                {
                    new("Radhuni Turmeric Powder 100g", "GRO-RAD-TUR-100", "894220011111", "Grocery", 4500L, 4200L),
                    new("Teer Soybean Oil 1L", "GRO-TEER-OIL-1L", "894220011112", "Grocery", 16500L, 16000L),
                    new("Lux Soap Velvet Touch 100g", "COS-LUX-VT-100", "894220011113", "Cosmetics", 5500L, 5200L),
                    new("Fresh Sugar 1kg", "GRO-FRS-SUG-1K", "894220011114", "Grocery", 14000L, 13500L)
                };

            case "Electronics":
                return new List<DemoProductSample>
                {
                    new("Walton 32 Inch LED TV", "ELE-WAL-32TV", "894330022221", "Television", 1950000L, 1850000L),
                    new("Singer Refrigerator 220L", "ELE-SIN-220R", "894330022222", "Refrigerator", 3800000L, 3650000L),
                    new("Vision Ceiling Fan 56 Inch", "ELE-VIS-56FAN", "894330022223", "Appliance", 350000L, 320000L)
                };

            case "Sanitary & Hardware":
                return new List<DemoProductSample>
                {
                    new("RAK Commode Set", "SAN-RAK-COM", "894440033331", "Sanitary", 850000L, 800000L),
                    new("Berger Luxury Silk 18L", "HRD-BER-SILK-18", "894440033332", "Paint", 650000L, 620000L),
                    new("Super Star LED 12W", "HRD-SS-12W", "894440033333", "Electrical", 35000L, 32000L)
                };

            case "Warehouse / Wholesale":
                return new List<DemoProductSample>
                {
                    new("Cement - Bashundhara 50kg", "WH-BSH-CEM-50", "894550044111", "Construction", 52000L, 50000L),
                    new("MS Rod 10mm (per ton)", "WH-ROD-10MM", "894550044112", "Metal", 9200000L, 9000000L),
                    new("Corrugated Sheet (per bundle)", "WH-COR-SHT", "894550044113", "Roofing", 650000L, 620000L)
                };

            default:
                return new List<DemoProductSample>();
        }
    }
}
