/*
 * Checks CSV export and import of products and customers. A seeded pharmacy catalogue moves from
 * one TestApp into a second one with names, barcodes, units, prices, categories and credit limits
 * intact; a second import that has only some columns updates the existing rows instead of adding
 * new ones; and a file with one bad row is refused as a whole with that row's number in the
 * message.
 */
using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Sync;
using TorreNex.Infrastructure.Persistence;
using Xunit;

namespace TorreNex.Tests;

public sealed class CsvDataTests
{
    [Fact]
    public async Task Products_and_customers_move_to_a_new_database_and_a_reimport_updates_them()
    {
        var productsFile = NewCsvPath();
        var customersFile = NewCsvPath();
        await using (var source = await TestApp.StartAsync())
        {
            await using (var db = source.CreateDb())
            {
                await DemoDataSeeder.SeedIndustryDataAsync(db, "Pharmacy");
                var napa = await db.Products.SingleAsync(x => x.Sku == "RX-NAPA-EXT");
                // Bangla text, quotes and a comma in one name check that CSV quoting and non-ASCII
                // text survive the round trip.
                napa.Name = "নাপা \"Extend\", 665mg";
                await db.SaveChangesAsync();
            }

            await source.Get<ICsvDataService>().ExportProductsAsync(productsFile);
            await source.Get<ICsvDataService>().ExportCustomersAsync(customersFile);
        }

        // A second TestApp; after the import it holds exactly the three exported products.
        await using var target = await TestApp.StartAsync();
        var csv = target.Get<ICsvDataService>();
        var catalog = target.Get<IProductCatalogService>();
        await csv.ImportProductsAsync(productsFile);
        await csv.ImportCustomersAsync(customersFile);

        var item = (await catalog.FindBySkuOrBarcodeAsync("RX-NAPA-EXT"))!;
        // Prices come back as decimals in taka, along with the barcode and the unit symbol.
        Assert.Equal(("নাপা \"Extend\", 665mg", "894110012345", "pcs", 15.00m, 12.00m),
            (item.Name, item.Barcode, item.UnitSymbol, item.RetailPrice, item.WholesalePrice));
        await using (var db = target.CreateDb())
        {
            Assert.Equal(3, await db.Products.CountAsync());
            var categoryId = await db.Products.Where(x => x.Sku == "RX-NAPA-EXT").Select(x => x.CategoryId).SingleAsync();
            // The product's category is linked again on import, here to a category named Tablet.
            Assert.Equal("Tablet", (await db.Categories.SingleAsync(x => x.Id == categoryId)).Name);
            // Credit limits are stored in paisa: 5,000 taka is 500,000.
            Assert.Equal(
                [("Arif Hossain", "01711223344", "Dhaka, Bangladesh", 500_000L), ("Modhu Enterprise", "01911223344", "Sylhet, Bangladesh", 5_000_000L), ("Sultana Razia", "01811223344", "Chittagong, Bangladesh", 1_000_000L)],
                (await db.Customers.OrderBy(x => x.Name).ToListAsync()).Select(x => (x.Name, x.Phone, x.Address, x.CreditLimitPaisa)));
        }

        // Only three columns and CRLF line ends; the customers file below uses bare LF, so both
        // line-end styles are read.
        await File.WriteAllTextAsync(productsFile, "Sku,Name,RetailPrice\r\nRX-NAPA-EXT,Napa Extend 665mg,16.50\r\n");
        await File.WriteAllTextAsync(customersFile, "Name,Phone,CreditLimit\nArif Hossain Traders,01711223344,7500\n");
        await csv.ImportProductsAsync(productsFile);
        await csv.ImportCustomersAsync(customersFile);

        item = (await catalog.FindBySkuOrBarcodeAsync("RX-NAPA-EXT"))!;
        // The absent WholesalePrice column leaves 12.00 in place; only the columns given are
        // changed.
        Assert.Equal(("Napa Extend 665mg", 16.50m, 12.00m), (item.Name, item.RetailPrice, item.WholesalePrice));
        await using (var db = target.CreateDb())
        {
            // The product is matched by Sku and the customer by phone, so both counts stay at 3.
            Assert.Equal(3, await db.Products.CountAsync());
            Assert.Equal(3, await db.Customers.CountAsync());
            var arif = await db.Customers.SingleAsync(x => x.Phone == "01711223344");
            // The name and credit limit change (7500 taka is 750,000 paisa), while the address,
            // absent from the file, stays.
            Assert.Equal(("Arif Hossain Traders", "Dhaka, Bangladesh", 750_000L), (arif.Name, arif.Address, arif.CreditLimitPaisa));
        }
    }

    [Fact]
    public async Task A_row_with_a_bad_value_is_refused_by_its_row_number_and_nothing_is_saved()
    {
        await using var app = await TestApp.StartAsync();
        var csv = app.Get<ICsvDataService>();
        var productsFile = NewCsvPath();
        var customersFile = NewCsvPath();
        // The header counts as row 1, so the bad second data row is row 3.
        await File.WriteAllTextAsync(productsFile, "Sku,Name,RetailPrice\r\nNEW-1,Good Product,10.00\r\nNEW-2,Bad Product,ten\r\n");
        await File.WriteAllTextAsync(customersFile, "Name,Phone,CreditLimit\r\nGood Customer,01500000000,100\r\nBad Customer,01500000001,-5\r\n");

        // "ten" is not a number and -5 is a negative credit limit; each import throws on its bad
        // row.
        var productError = await Assert.ThrowsAsync<InvalidOperationException>(() => csv.ImportProductsAsync(productsFile));
        var customerError = await Assert.ThrowsAsync<InvalidOperationException>(() => csv.ImportCustomersAsync(customersFile));

        Assert.StartsWith("Row 3:", productError.Message);
        Assert.StartsWith("Row 3:", customerError.Message);
        await using var db = app.CreateDb();
        // Nothing from either file is saved, not even the good row read before the bad one.
        Assert.False(await db.Products.AnyAsync());
        Assert.False(await db.Customers.AnyAsync());
    }

    /// <summary>
    /// A new name under the test storage root for every file, so no two files collide.
    /// </summary>
    private static string NewCsvPath() => Path.Combine(TestApp.StorageRoot, $"data-{Guid.NewGuid():N}.csv");
}
