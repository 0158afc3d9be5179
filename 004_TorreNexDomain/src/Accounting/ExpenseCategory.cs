using TorreNex.Domain.Common;

namespace TorreNex.Domain.Accounting;

public class ExpenseCategory : AuditableEntity
{
    public string Name { get; set; } = string.Empty;
}
