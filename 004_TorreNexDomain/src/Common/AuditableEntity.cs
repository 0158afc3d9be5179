namespace TorreNex.Domain.Common;

/// <summary>
/// Rows that carry audit stamps; AppDbContext stamps CreatedAtUtc and ModifiedAtUtc on save.
/// </summary>
public abstract class AuditableEntity : Entity
{
    public DateTime CreatedAtUtc { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime? ModifiedAtUtc { get; set; }

    public Guid? ModifiedByUserId { get; set; }
}
