/*
 * Immutable rack lookup entry tied to a godown id; it prints as Code alone.
 */
namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed record RackLookupItemViewModel(Guid Id, Guid GodownId, string Code)
{
    public override string ToString() => Code;
}
