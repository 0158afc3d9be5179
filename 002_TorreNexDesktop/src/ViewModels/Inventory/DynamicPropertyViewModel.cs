/*
 * Holds one dynamic property's fixed definition and its editable value. The ObservableProperty
 * fields generate Value and BoolValue with change notification, and IsBoolean or IsTextInput tells
 * the view which of the two to edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreNex.Desktop.ViewModels.Inventory;

public sealed partial class DynamicPropertyViewModel : ObservableObject
{
    public DynamicPropertyViewModel(string key, string label, DynamicPropertyType propertyType, bool isRequired = false, string value = "", bool boolValue = false)
    {
        Key = key;
        Label = label;
        PropertyType = propertyType;
        IsRequired = isRequired;
        this.value = value;
        this.boolValue = boolValue;
    }

    public string Key { get; }
    public string Label { get; }
    public DynamicPropertyType PropertyType { get; }
    public bool IsRequired { get; }
    public bool IsBoolean => PropertyType == DynamicPropertyType.Boolean;
    /// <summary>
    /// Number uses the same text editor as Text, so its value stays a string in Value.
    /// </summary>
    public bool IsTextInput => PropertyType is DynamicPropertyType.Text or DynamicPropertyType.Number;

    [ObservableProperty]
    private string value;

    [ObservableProperty]
    private bool boolValue;
}
