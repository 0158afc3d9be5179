/*
 * Immutable records carrying product catalog rows and named lookup options for inventory views.
 */
namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed record ProductCatalogRowViewModel(
    Guid Id,
    string Sku,
    string? Barcode,
    string Name,
    string CategoryName,
    string BaseUnit,
    decimal StockOnHand,
    decimal AverageCost,
    decimal InventoryValue,
    bool IsActive);

public sealed record LookupItemViewModel(Guid? Id, string Name)
{
    /// <summary>
    /// Replaces the record's generated member listing, so displaying an item shows only its Name.
    /// </summary>
    public override string ToString() => Name;
}
