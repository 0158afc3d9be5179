using System.Collections.Generic;
using System.ComponentModel;
using TorreNex.Domain.Common;
using TorreNex.Domain.Inventory;
using TorreNex.Domain.Parties;
using TorreNex.Domain.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class PosCheckoutViewModel : ObservableObject, IWorkspacePage
{
    private async Task<IReadOnlyList<SalesProductViewModel>> BuildCheckoutProductsAsync(
        IReadOnlyList<ProductProjection> products,
        CancellationToken cancellationToken)
    {
        var productIds = products.Select(x => x.Id).ToList();
        var unitSymbols = await _db.Units
            .AsNoTracking()
            .ToDictionaryAsync(x => x.Id, x => x.Symbol, cancellationToken);
        var tierIds = await _db.PriceTiers
            .AsNoTracking()
            .ToDictionaryAsync(x => x.Name, x => x.Id, cancellationToken);
        var priceRows = await _db.ProductPrices
            .AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .ToListAsync(cancellationToken);
        // Stock on hand is the net sum of all ledger movements per product, grouped in the
        // database so only one row per product comes back.
        var stockByProduct = await _db.StockLedgerEntries
            .AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                ProductId = group.Key,
                QuantityMicroUnits = group.Sum(x => x.QuantityMicroUnits)
            })
            .ToListAsync(cancellationToken);
        // Converts the summed micro-units back to whole units for display.
        var stockByProductId = stockByProduct.ToDictionary(x => x.ProductId, x => (decimal)x.QuantityMicroUnits / MicroUnit);
        return products.Select(product => new SalesProductViewModel
        {
            ProductId = product.Id,
            Sku = product.Sku,
            Name = product.Name,
            GenericName = product.GenericName,
            Description = product.Description,
            ProductType = product.ProductType,
            SalesUnit = unitSymbols.GetValueOrDefault(product.SalesUnitId, "Unit"),
            SalesUnitId = product.SalesUnitId,
            PurchaseUnitId = product.PurchaseUnitId,
            VatPercent = product.VatPercent / 1_000_000m,
            CostPaisa = product.CostPaisa,
            DefaultSalesPricePaisa = product.DefaultSalesPricePaisa,
            AveragePurchasePricePaisa = product.AveragePurchasePricePaisa,
            LastPurchasePricePaisa = product.LastPurchasePricePaisa,
            MinimumAllowedPricePaisa = product.MinimumAllowedPricePaisa,
            MaximumDiscountPercent = product.MaximumDiscountPercent / 1_000_000m,
            LowStockThresholdMicroUnits = product.LowStockThresholdMicroUnits,
            BatchTracking = product.BatchTracking,
            SerialTracking = product.SerialTracking,
            ExpiryRequired = product.ExpiryRequired,
            WarrantyDaysDefault = product.WarrantyDaysDefault,
            AvailableQuantity = stockByProductId.TryGetValue(product.Id, out var value) ? value : 0m,
            PriceTierPrices = priceRows
                .Where(x => x.ProductId == product.Id)
                .Select(row => new ProductTierPriceViewModel
                {
                    Tier = product.TierCode,
                    PricePaisa = row.DefaultPricePaisa
                })
                .ToList()
        }).ToList();
    }

    /// <summary>
    /// Weights each stock movement's unit cost by its signed quantity, so outgoing movements reduce
    /// both the total quantity and the total cost.
    /// </summary>
    private async Task<long> GetAverageUnitCostPaisaAsync(Guid productId)
    {
        var totals = await _db.StockLedgerEntries
            .AsNoTracking()
            .Where(x => x.ProductId == productId)
            .GroupBy(x => x.ProductId)
            .Select(group => new
            {
                Quantity = group.Sum(x => x.QuantityMicroUnits),
                WeightedCost = group.Sum(x => x.QuantityMicroUnits * x.UnitCostPaisa)
            })
            .FirstOrDefaultAsync();
        // No ledger rows, or movements that net to zero, return 0 rather than dividing by zero.
        if (totals is null || totals.Quantity == 0)
            return 0;
        // Micro-units cancel out, leaving paisa per unit, and integer division truncates toward
        // zero. For example, 3,000,000 micro-units at 100 paisa plus 1,000,000 at 120 gives
        // 420,000,000 / 4,000,000 = 105 paisa.
        return totals.WeightedCost / totals.Quantity;
    }
}
