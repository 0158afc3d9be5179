/*
 * Presents a user account as a bindable list row. Identity fields and a comma-joined role list are
 * copied once, while IsActive stays observable and drives the translated StatusLabel.
 */
using TorreNex.Desktop.Localization;
using TorreNex.Domain.Security;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreNex.Desktop.ViewModels.Admin;

public partial class UserAccountViewModel : ObservableObject
{
    public Guid Id { get; }
    public string Username { get; }
    public string DisplayName { get; }
    public string Roles { get; }
    public bool IsSuperAdmin { get; }
    public string StatusLabel => !IsActive ? Tr.Get("Blocked") : Tr.Get("Active");

    [ObservableProperty]
    private bool isActive;

    public UserAccountViewModel(UserAccount user)
    {
        Id = user.Id;
        Username = user.Username;
        DisplayName = user.DisplayName;
        IsActive = user.IsActive;
        IsSuperAdmin = user.IsSuperAdmin;
        // Links whose Role is null are skipped and the names are sorted, so Editor and Admin give
        // "Admin, Editor". A null collection gives an empty string.
        Roles = user.UserRoles is null
            ? string.Empty
            : string.Join(", ",
                user.UserRoles
                    .Where(x => x.Role is not null)
                    .Select(x => x.Role.Name)
                    .OrderBy(x => x));
    }

    /// <summary>
    /// StatusLabel is computed, so its change must be raised here or bound views keep the old
    /// label.
    /// </summary>
    partial void OnIsActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLabel));
    }
}
