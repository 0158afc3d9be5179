using Microsoft.EntityFrameworkCore;
using TorreNex.Application.Sync;
using TorreNex.Domain.Inventory;
using TorreNex.Infrastructure.Persistence;

namespace TorreNex.Tests;

/// <summary>
/// Seeding for the sales and inventory tests through the program's own paths: DemoDataSeeder's
/// pharmacy catalogue (Napa, Sergel and Fenadin, 20 units each at 80% of retail, reorder level 5,
/// and three customers) and sale requests shaped as the POS checkout builds them.
/// </summary>
internal static class SalesInventorySeed
{
    public const string NapaSku = "RX-NAPA-EXT";
    public const string SergelSku = "RX-SERGEL-20";
    public const string FenadinSku = "RX-FENA-120";

    public static async Task SeedPharmacyAsync(TestApp app)
    {
        await using var db = app.CreateDb();
        await DemoDataSeeder.SeedIndustryDataAsync(db, "Pharmacy");
    }

    public static async Task<Product> ProductAsync(TestApp app, string sku)
    {
        await using var db = app.CreateDb();
        return await db.Products.AsNoTracking().SingleAsync(x => x.Sku == sku);
    }

    public static async Task<decimal> StockAsync(TestApp app, Guid productId)
    {
        await using var db = app.CreateDb();
        var microUnits = await db.StockLedgerEntries.Where(x => x.ProductId == productId).SumAsync(x => x.QuantityMicroUnits);
        return microUnits / 1_000_000m;
    }

    /// <summary>
    /// One product line at its price; a single tender of the whole total unless payments are
    /// given, and none for Credit, as PosCheckoutViewModel.BuildSalePayments does.
    /// </summary>
    public static SaleSyncRequestDto Sale(
        Product product,
        decimal quantity,
        decimal unitPrice,
        string paymentMethod = "Cash",
        Guid? customerId = null,
        IReadOnlyList<PaymentSyncDto>? payments = null,
        DateTime? invoiceDateUtc = null)
    {
        var total = quantity * unitPrice;
        var isCredit = paymentMethod == "Credit";
        return new SaleSyncRequestDto(
            RequestedInvoiceNo: "",
            InvoiceType: "POS",
            InvoiceDateUtc: invoiceDateUtc ?? DateTime.UtcNow,
            CustomerId: customerId,
            PaymentMethod: paymentMethod,
            GrossAmount: total,
            Discount: 0m,
            Tax: 0m,
            NetAmount: total,
            AmountReceived: isCredit ? 0m : total,
            ChangeDue: 0m,
            TerminalName: "TEST-TILL",
            Lines: [new SaleLineSyncDto(product.Id, product.Sku, product.Name, quantity, unitPrice, 0m, 0m, total)],
            Payments: payments ?? (isCredit ? [] : [new PaymentSyncDto(paymentMethod, total)]));
    }
}
