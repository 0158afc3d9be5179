namespace TorreNex.Application.Accounting;

/// <summary>
/// Represents the application input required to record an operational expense.
/// Monetary amounts use paisa integer values.
/// </summary>
/// <param name="ExpenseDateUtc">
/// The UTC date and time when the expense occurred.
/// </param>
/// <param name="Category">
/// The expense category.
/// </param>
/// <param name="AmountPaisa">
/// The expense amount in paisa.
/// </param>
/// <param name="PaymentMethod">
/// The optional payment method.
/// </param>
/// <param name="Notes">
/// The optional remarks or notes.
/// </param>
public sealed record ExpenseRecordRequest(
    DateTime ExpenseDateUtc,
    string Category,
    long AmountPaisa,
    string? PaymentMethod,
    string? Notes);
