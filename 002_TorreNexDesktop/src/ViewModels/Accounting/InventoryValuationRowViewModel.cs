/*
 * An immutable row holding one product's quantity, average cost and value.
 */
namespace TorreNex.Desktop.ViewModels.Accounting;

public sealed record InventoryValuationRowViewModel(
    string Sku,
    string ProductName,
    decimal Quantity,
    decimal AverageCost,
    decimal Value);
