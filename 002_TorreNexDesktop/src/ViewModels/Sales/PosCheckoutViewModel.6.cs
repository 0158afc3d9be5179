/*
 * Runs debounced product and customer searches and builds product rows for the checkout. Each
 * search waits 300 ms and then loads on the dispatcher. If the token is cancelled during that
 * wait, the load is skipped silently. Any other exception is shown through ErrorMessage. A product
 * row takes each price from its tier row, or else from a key in the product's attributes JSON.
 */
using TorreNex.Desktop.Services;
using TorreNex.Domain.Inventory;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class PosCheckoutViewModel : ObservableObject, IWorkspacePage
{
    private async Task DebounceProductSearchAsync(CancellationToken token)
    {
        try
        {
            // If the token is cancelled during this wait, the delay throws
            // OperationCanceledException, the empty catch below swallows it, and no load runs.
            await Task.Delay(300, token);
            // The same token is passed into the load so it can still be cancelled once the load
            // has started.
            await _dispatcherService.InvokeAsync(() => LoadProductsAsync(token));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _dispatcherService.InvokeAsync(() => ErrorMessage = string.Format(Translate("Product search failed: {0}"), ex.Message));
        }
    }

    private async Task DebounceCustomerSearchAsync(CancellationToken token)
    {
        try
        {
            // This uses the same debounce pattern as the product search, with its own error text.
            await Task.Delay(300, token);
            await _dispatcherService.InvokeAsync(() => LoadCustomersAsync(token));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _dispatcherService.InvokeAsync(() => ErrorMessage = string.Format(Translate("Customer search failed: {0}"), ex.Message));
        }
    }

    private static SalesProductViewModel CreateSalesProduct(
        ProductProjection product,
        List<ProductPrice> priceRows,
        Dictionary<string, Guid> tierIds,
        Dictionary<Guid, string> unitSymbols,
        Dictionary<Guid, decimal> stockByProduct)
    {
        Guid productId = product.Id;
        string dynamicAttributesJson = product.DynamicAttributesJson;

        // The tier price is preferred; only when it returns null is the matching attributes-JSON
        // key read instead.
        decimal retailPrice = GetTierPrice(priceRows, tierIds, productId, "Retail")
            ?? TryReadDecimal(dynamicAttributesJson, "retailPrice");
        decimal wholesalePrice = GetTierPrice(priceRows, tierIds, productId, "Wholesale")
            ?? TryReadDecimal(dynamicAttributesJson, "wholesalePrice");
        decimal distributorPrice = GetTierPrice(priceRows, tierIds, productId, "Distributor")
            ?? TryReadDecimal(dynamicAttributesJson, "distributorPrice");

        return new SalesProductViewModel(
            productId,
            product.Sku,
            product.PrimaryBarcode,
            product.Name,
            unitSymbols.TryGetValue(product.BaseUnitId, out string? unitSymbol) ? unitSymbol : "pcs",
            retailPrice,
            wholesalePrice,
            distributorPrice,
            stockByProduct.TryGetValue(productId, out decimal stock) ? stock : 0m,
            false);
    }
}
