/*
 * Models one editable invoice line with product identity fixed at construction. Quantity, unit
 * price and discount are observable, and a change to any of them raises change notifications for
 * the totals derived from it.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreNex.Desktop.Services;
using TorreNex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System;

namespace TorreNex.Desktop.ViewModels.Sales;

public sealed partial class B2bInvoiceLineViewModel : ObservableObject
{
    public B2bInvoiceLineViewModel(Guid productId, string sku, string name, string unitSymbol, decimal quantity, decimal unitPrice)
    {
        ProductId = productId;
        Sku = sku;
        Name = name;
        UnitSymbol = unitSymbol;
        // The backing fields are assigned directly, so construction raises no change
        // notifications.
        this.quantity = quantity;
        this.unitPrice = unitPrice;
    }

    public Guid ProductId { get; }
    public string Sku { get; }
    public string Name { get; }
    public string UnitSymbol { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GrossTotal))]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal quantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GrossTotal))]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal unitPrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal))]
    private decimal discount;

    /// <summary>
    /// Rounds to cents with midpoints away from zero, e.g. 3 × 0.125 = 0.375 becomes 0.38.
    /// </summary>
    public decimal GrossTotal => decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The discount is subtracted after rounding and the result is floored at zero, so a discount
    /// of 10 on a gross of 8 gives 0, not -2.
    /// </summary>
    public decimal LineTotal => Math.Max(0, GrossTotal - Discount);
}
