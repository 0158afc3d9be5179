using TorreNex.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;
namespace TorreNex.Desktop.ViewModels;
public sealed partial class NavigationItemViewModel : ObservableObject
{
    /// <summary>
    /// Only the key is stored. DisplayTitle looks it up on every read, so a language change takes
    /// effect once RefreshTranslation raises the notification.
    /// </summary>
    private readonly string _titleKey;
    [ObservableProperty]
    private bool _isVisible;
    [ObservableProperty]
    private bool _isSelected;
    public NavigationItemViewModel(
        string key,
        string titleKey,
        PackIconKind icon,
        bool isVisible,
        Domain.Configuration.FeatureKey? requiredFeature = null)
    {
        Key = key;
        _titleKey = titleKey;
        Icon = icon;
        // Assigned through the generated property, so it raises PropertyChanged, which is harmless
        // here since no view is bound yet during construction.
        IsVisible = isVisible;
        RequiredFeature = requiredFeature;
    }
    public string Key { get; }
    /// <summary>Resource key — use unde pare nevoie de cheia brută (ToolTip).</summary>
    public string Title => _titleKey;
    /// <summary>Etichetă afișată; se actualizează la schimbarea limbii.</summary>
    public string DisplayTitle => Tr.Get(_titleKey);
    public PackIconKind Icon { get; }
    /// <summary>
    /// Null means the entry needs no feature.
    /// </summary>
    public Domain.Configuration.FeatureKey? RequiredFeature { get; }
    /// <summary>Apelat când CultureChanged — refresh textul pentru UI.</summary>
    public void RefreshTranslation() => OnPropertyChanged(nameof(DisplayTitle));
}
