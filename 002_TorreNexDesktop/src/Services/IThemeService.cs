/*
 * Contract for reading whether the base theme is dark and for applying the base theme.
 */
namespace TorreNex.Desktop.Services;

public interface IThemeService
{
    bool IsDarkMode { get; }
    void ApplyBaseTheme(bool isDarkMode);
}
