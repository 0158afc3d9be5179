/*
 * Checks that cart quantities are covered by recorded stock before a sale, and defines small types
 * for applied payments and price tier choices. Outside client mode, stock ledger entries are
 * summed per product and per batch, then compared with cart lines grouped by product and batch.
 * The first short group yields a translated message; otherwise the result is null.
 */
using System.Security.Cryptography;
using System.Windows;
using TorreNex.Desktop.Views.Sales;
using TorreNex.Infrastructure.Printing;
using TorreNex.Infrastructure.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class PosCheckoutViewModel : ObservableObject, IWorkspacePage
{
    private async Task<string?> ValidateCartStockAsync()
    {
        if (_lanSyncSettings.IsClientMode)
        {
            // In client mode the check is delegated to a catalog-based path instead of querying
            // the local ledger.
            return await ValidateCartStockFromCatalogAsync();
        }

        var productIds = CartLines.Select(static x => x.ProductId).Distinct().ToList();
        var batchIds = CartLines.Where(static x => x.BatchId is not null).Select(static x => x.BatchId!.Value).Distinct().ToList();

        // Ledger quantities are integer micro-units; dividing by MicroUnit gives decimals
        // comparable with cart quantities.
        var totalProducts = await _db.StockLedgerEntries
            .AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductId)
            .Select(group => new { ProductId = group.Key, Quantity = group.Sum(x => x.QuantityMicroUnits) / (decimal)MicroUnit })
            .ToListAsync();

        // With no batch lines, an empty list of the same anonymous shape avoids a query and keeps
        // the dictionary below typed.
        var totalBatches = batchIds.Count == 0
            ? Enumerable.Empty<int>().Select(static _ => new { ProductId = Guid.Empty, BatchId = Guid.Empty, Quantity = 0m }).ToList()
            : await _db.StockLedgerEntries
                .AsNoTracking()
                .Where(x => x.ProductBatchId != null && batchIds.Contains(x.ProductBatchId.Value))
                .GroupBy(x => new { x.ProductId, BatchId = x.ProductBatchId!.Value })
                .Select(group => new { group.Key.ProductId, group.Key.BatchId, Quantity = group.Sum(x => x.QuantityMicroUnits) / (decimal)MicroUnit })
                .ToListAsync();

        var productQuantities = totalProducts.ToDictionary(static x => x.ProductId, static x => x.Quantity);
        var batchQuantities = totalBatches.ToDictionary(static x => (x.ProductId, x.BatchId), static x => x.Quantity);

        // Grouping sums duplicate lines, so two lines of 3 against a stock of 5 fail even though
        // each alone fits.
        foreach (var linesByStock in CartLines.GroupBy(static x => new { x.ProductId, x.BatchId }))
        {
            var requestedQuantity = linesByStock.Sum(static x => x.Quantity);
            // Batch lines use that batch's balance; other lines use the product total. A missing
            // key gives 0.
            var availableQuantity = linesByStock.Key.BatchId is { } batchId
                ? batchQuantities.GetValueOrDefault((linesByStock.Key.ProductId, batchId))
                : productQuantities.GetValueOrDefault(linesByStock.Key.ProductId);
            if (availableQuantity >= requestedQuantity)
            {
                continue;
            }

            var line = linesByStock.First();
            return string.Format(Translate("{0} has insufficient stock."), line.DisplayName);
        }

        return null;
    }
}

public class AppliedPaymentViewModel(string method, string methodName, decimal amount) : ObservableObject
{
    public string Method { get; } = method;
    public string MethodName { get; } = methodName;
    public decimal Amount { get; } = amount;
    public string Reference { get; set; } = "";
}

public sealed record PriceTierLookupViewModel(Guid Id, string Name)
{
    /// <summary>
    /// Returning Name lets list controls show the tier name.
    /// </summary>
    public override string ToString() => Name;
}
