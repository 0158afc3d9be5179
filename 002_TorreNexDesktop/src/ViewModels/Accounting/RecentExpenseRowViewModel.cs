namespace TorreNex.Desktop.ViewModels.Accounting;

/// <summary>
/// One row of the Expense screen's "recent transactions" grid.
/// </summary>
public sealed record RecentExpenseRowViewModel(
    DateTime Date,
    string Category,
    string PaymentMethod,
    decimal Amount,
    string Notes);
