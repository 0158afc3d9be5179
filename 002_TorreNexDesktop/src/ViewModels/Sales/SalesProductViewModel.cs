using System;

namespace TorreNex.Desktop.ViewModels.Sales;

/// <summary>
/// UI-projected product row used by Sales Center. Keep rendering decoupled from Domain entities.
/// </summary>
public sealed record SalesProductViewModel(
    Guid Id,
    string Sku,
    string Barcode,
    string Name,
    string UnitSymbol,
    decimal RetailPrice,
    decimal WholesalePrice,
    decimal DistributorPrice,
    decimal StockOnHand,
    bool IsBatchTracked  = false)
{
    /// <summary>
    /// Falls back retail, then wholesale, then distributor when a tier is zero or negative;
    /// distributor is returned as is, so all unset gives 0 or below.
    /// </summary>
    public decimal EffectiveRetailPrice =>
        RetailPrice > 0 ? RetailPrice : WholesalePrice > 0 ? WholesalePrice : DistributorPrice;

    /// <summary>
    /// N2 follows the current culture, so 1234.5 shows as "৳ 1,234.50" under en-US.
    /// </summary>
    public string DisplayPrice => $"৳ {EffectiveRetailPrice:N2}";

    public string DisplayName => $"{Sku} - {Name}";
}
