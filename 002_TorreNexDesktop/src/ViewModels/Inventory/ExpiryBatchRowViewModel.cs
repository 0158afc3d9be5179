/*
 * Immutable, value-compared row holding one product batch's expiry date, stock on hand and
 * severity.
 */
using System;

namespace TorreNex.Desktop.ViewModels.Inventory;

/// <summary>
/// DaysToExpiry is passed in, not computed from ExpiryDate, so callers must keep them consistent.
/// </summary>
public sealed record ExpiryBatchRowViewModel(
    Guid Id,
    string Sku,
    string ProductName,
    string BatchNo,
    DateOnly ExpiryDate,
    int DaysToExpiry,
    decimal StockOnHand,
    string Severity);
