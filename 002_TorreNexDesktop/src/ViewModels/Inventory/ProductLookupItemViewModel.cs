/*
 * Immutable product lookup entry with base unit details and raw attribute JSON.
 */
namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed record ProductLookupItemViewModel(
    Guid Id,
    string Sku,
    string Name,
    Guid BaseUnitId,
    string BaseUnitSymbol,
    string DynamicAttributesJson)
{
    /// <summary>
    /// Sku "B7" and Name "Nut" show as "B7 - Nut".
    /// </summary>
    public string DisplayName => $"{Sku} - {Name}";
}
