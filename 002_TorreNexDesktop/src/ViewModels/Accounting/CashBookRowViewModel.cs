/*
 * Immutable cash book row holding one voucher's date, amounts and direction label.
 */
namespace TorreNex.Desktop.ViewModels.Accounting;

public sealed record CashBookRowViewModel(
    DateTime Date,
    string VoucherNo,
    string Description,
    string Account,
    decimal Inflow,
    decimal Outflow,
    string Direction);
