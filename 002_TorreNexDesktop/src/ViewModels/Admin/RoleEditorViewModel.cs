/*
 * Bindable role row whose name and built-in flag are fixed at construction, with
 * WorkspaceAccessPolicy deciding the flag from the name; only the description is editable and
 * observable.
 */
using TorreNex.Desktop.Security;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreNex.Desktop.ViewModels.Admin;

public partial class RoleEditorViewModel : ObservableObject
{
    public Guid Id { get; }
    public string Name { get; }
    public bool IsBuiltIn { get; }

    [ObservableProperty]
    private string description;

    public RoleEditorViewModel(Guid id, string name, string description)
    {
        Id = id;
        Name = name;
        IsBuiltIn = WorkspaceAccessPolicy.IsBuiltInRole(name);
        this.description = description;
    }
}
