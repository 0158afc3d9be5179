namespace TorreNex.Desktop.ViewModels.Inventory;

/// <summary>
/// Row model for a godown. Display-only.
/// </summary>
public sealed record GodownRowViewModel(
    Guid Id,
    string Name,
    string? Address,
    string? ManagerName,
    bool IsActive,
    int RackCount);

/// <summary>
/// Compact view of a rack location. Just the ID and code.
/// </summary>
public sealed record RackLocationRowViewModel(Guid Id, string Code);
