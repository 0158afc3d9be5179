/*
 * Customer master record with money in paisa; the CSV import sets only name, contact fields and
 * credit limit, while the balance and points are export-only.
 */
using TorreNex.Domain.Common;

namespace TorreNex.Domain.Commercial;

public class Customer : AuditableEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Address { get; set; }

    public long CreditLimitPaisa { get; set; }

    public long CurrentBalancePaisa { get; set; }

    public long LoyaltyPointsBalance { get; set; }
}
