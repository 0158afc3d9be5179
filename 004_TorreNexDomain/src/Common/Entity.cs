namespace TorreNex.Domain.Common;

/// <summary>
/// Base of every persisted row: a Guid key that EF generates on Add, and the soft-delete flag.
/// </summary>
public abstract class Entity
{
    public Guid Id { get; set; }

    public bool IsDeleted { get; set; }
}
