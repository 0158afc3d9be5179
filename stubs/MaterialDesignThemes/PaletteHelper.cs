// Stand-in for MaterialDesignThemes.Wpf.PaletteHelper (package not served): keeps the applied theme in the application's resources.
namespace MaterialDesignThemes.Wpf;

public class PaletteHelper
{
    /// <summary>The theme last applied, or a new light theme when none was (never throws).</summary>
    public Theme GetTheme() => System.Windows.Application.Current?.Resources[typeof(Theme)] as Theme ?? new Theme();

    /// <remarks>
    /// Only the theme itself is stored: TorreNex's MaterialThemeService writes every brush for the base
    /// theme and both colours into the same resources right after this call.
    /// </remarks>
    public void SetTheme(Theme theme)
    {
        if (System.Windows.Application.Current is not null)
        {
            System.Windows.Application.Current.Resources[typeof(Theme)] = theme;
        }
    }
}
