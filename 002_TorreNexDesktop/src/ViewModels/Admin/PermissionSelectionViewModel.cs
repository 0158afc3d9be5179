/*
 * Wraps a domain permission as a bindable checkbox row. The key and danger flag are copied
 * unchanged, while module, action and description are translated through Tr.Get. IsAllowed is the
 * only observable, editable state.
 */
using TorreNex.Desktop.Localization;
using TorreNex.Domain.Security;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreNex.Desktop.ViewModels.Admin;

public partial class PermissionSelectionViewModel : ObservableObject
{
    public string Key { get; }
    public string Module { get; }
    public string Action { get; }
    public string Description { get; }
    public bool IsDangerous { get; }

    [ObservableProperty]
    private bool isAllowed;

    public PermissionSelectionViewModel(Permission permission, bool isAllowed)
    {
        Key = permission.Key;
        Module = Tr.Get(permission.Module);
        Action = Tr.Get(ToReadableAction(permission.Action));
        Description = Tr.Get(permission.Description);
        IsDangerous = permission.IsDangerous;
        this.isAllowed = isAllowed;
    }

    private static string ToReadableAction(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Null, empty or blank actions are returned unchanged.
            return value;
        }

        var chars = new List<char>(value.Length + 8);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            // Adds a space before each uppercase letter that is neither first nor after
            // whitespace. For example, "ApproveAll" becomes "Approve All" before it is translated.
            if (index > 0 && char.IsUpper(character) && !char.IsWhiteSpace(value[index - 1]))
            {
                chars.Add(' ');
            }

            chars.Add(character);
        }

        return new string(chars.ToArray());
    }
}
