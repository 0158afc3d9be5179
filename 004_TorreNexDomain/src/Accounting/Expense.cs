using TorreNex.Domain.Common;

namespace TorreNex.Domain.Accounting;

public class Expense : AuditableEntity
{
    public DateTime ExpenseDateUtc { get; set; }

    public Guid ExpenseCategoryId { get; set; }

    public ExpenseCategory ExpenseCategory { get; set; } = null!;

    public Guid LedgerAccountId { get; set; }

    public LedgerAccount LedgerAccount { get; set; } = null!;

    public string? ReferenceNo { get; set; }

    public long AmountPaisa { get; set; }
}
