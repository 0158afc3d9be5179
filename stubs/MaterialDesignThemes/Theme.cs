// Stand-in for MaterialDesignThemes.Wpf.Theme and BaseTheme (package not served): the base theme and the two colours.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum BaseTheme
{
    Light,
    Dark
}

public class Theme
{
    public BaseTheme BaseTheme { get; private set; } = BaseTheme.Light;

    public Color PrimaryColor { get; private set; }

    public Color SecondaryColor { get; private set; }

    public void SetBaseTheme(BaseTheme baseTheme) => BaseTheme = baseTheme;

    public void SetPrimaryColor(Color color) => PrimaryColor = color;

    public void SetSecondaryColor(Color color) => SecondaryColor = color;
}
