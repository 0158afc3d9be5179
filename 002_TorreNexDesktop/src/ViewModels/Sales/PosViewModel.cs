/*
 * Models point-of-sale cart lines whose quantity or unit price changes also raise change
 * notification for the rounded line total, plus immutable customer and payment-method records with
 * derived display text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class CartLineViewModel : ObservableObject
{
    public CartLineViewModel(Guid productId, string sku, string name, string unitSymbol, decimal unitPrice, decimal quantity = 1, Guid? batchId = null, string? batchNo = null)
    {
        ProductId = productId;
        Sku = sku;
        Name = name;
        UnitSymbol = unitSymbol;
        this.unitPrice = unitPrice;
        this.quantity = quantity;
        BatchId = batchId;
        BatchNo = batchNo;
    }

    public Guid ProductId { get; }
    public string Sku { get; }
    public string Name { get; }
    public string UnitSymbol { get; }
    public Guid? BatchId { get; }
    public string? BatchNo { get; }
    
    public string DisplayName => string.IsNullOrWhiteSpace(BatchNo) ? Name : $"{Name} ({BatchNo})";
    
    /// <summary>
    /// The toolkit generates a Quantity property from this field; it also notifies LineTotal, which
    /// has no setter to raise its own change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal quantity;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal unitPrice;
    /// <summary>
    /// Midpoints round away from zero, so 3 × 0.335 = 1.005 gives 1.01, not 1.00.
    /// </summary>
    public decimal LineTotal => Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
}

public sealed record CustomerLookupViewModel(
    Guid? Id,
    string Name,
    string? Phone,
    string? Address,
    decimal CreditLimit = 0,
    decimal CurrentBalance = 0,
    long LoyaltyPoints = 0)
{
    public string DisplayName => Name;
    /// <summary>
    /// Clamped at zero: limit 500 with balance 650 gives 0, not -150.
    /// </summary>
    public decimal AvailableCredit => Math.Max(0m, CreditLimit - CurrentBalance);
    public string CreditSummary => $"Due ৳ {CurrentBalance:N2} / Limit ৳ {CreditLimit:N2}";
    public string LoyaltySummary => $"{LoyaltyPoints:N0} points";
    /// <summary>
    /// Trim removes the trailing space left when Phone is null.
    /// </summary>
    public override string ToString() => Id.HasValue ? $"{Name} {Phone}".Trim() : Name;
}

public sealed record PaymentMethodOptionViewModel(string Key, string DisplayName, bool IsVisible = true);
