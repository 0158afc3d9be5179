/*
 * Switches the WPF application between light and dark looks in two layers: first the Material
 * Design palette through PaletteHelper, then a fixed set of named brushes written straight into
 * Application.Current.Resources for the app's own styles. ApplyBaseTheme is the only entry point.
 * The constructor runs it once in light mode, so a theme is in place before any caller asks.
 * IsDarkMode records the last mode applied and is set only after both layers are written.
 */
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace TorreNex.Desktop.Services;

public sealed class MaterialThemeService : IThemeService
{
    public MaterialThemeService()
    {
        ApplyBaseTheme(isDarkMode: false);
    }

    public bool IsDarkMode { get; private set; }

    /// <summary>
    /// Reads the current library theme, sets its base theme and the fixed primary and secondary
    /// colours, and writes it back. GetTheme comes first so that other settings of the existing
    /// theme carry over. Calling this twice with the same flag just rewrites the same values.
    /// </summary>
    public void ApplyBaseTheme(bool isDarkMode)
    {
        var helper = new PaletteHelper();
        Theme theme = helper.GetTheme();
        theme.SetBaseTheme(isDarkMode ? BaseTheme.Dark : BaseTheme.Light);
        theme.SetPrimaryColor(Color.FromRgb(59, 130, 246));
        theme.SetSecondaryColor(Color.FromRgb(245, 158, 11));
        helper.SetTheme(theme);
        // Runs after SetTheme, so for the keys below the app's own brushes are the last values
        // written.
        ApplyAppBrushes(isDarkMode);
        IsDarkMode = isDarkMode;
    }

    /// <summary>
    /// Each key gets a new SolidColorBrush rather than an edited one. Elements bound with
    /// DynamicResource pick up the switch, while StaticResource lookups keep the brush they first
    /// received.
    /// </summary>
    private static void ApplyAppBrushes(bool isDarkMode)
    {
        // Without a running WPF application there is no resource dictionary to write to. SetBrush
        // relies on this check having passed.
        if (System.Windows.Application.Current is null)
        {
            return;
        }

        if (isDarkMode)
        {
            SetBrush("MaterialDesignPaper", Color.FromRgb(2, 6, 23));
            SetBrush("MaterialDesignBackground", Color.FromRgb(2, 6, 23));
            SetBrush("MaterialDesignCardBackground", Color.FromRgb(15, 23, 42));
            SetBrush("MaterialDesignSurface", Color.FromRgb(15, 23, 42));
            SetBrush("MaterialDesignBody", Color.FromRgb(224, 224, 224));
            SetBrush("MaterialDesignBodyLight", Color.FromRgb(176, 176, 176));
            SetBrush("MaterialDesignDivider", Color.FromRgb(55, 65, 81));
            SetBrush("AppHeaderBorderBrush", Color.FromRgb(45, 55, 72));
            SetBrush("AppCardBlueBackground", Color.FromRgb(30, 41, 59));
            SetBrush("AppCardGreenBackground", Color.FromRgb(6, 78, 59));
            SetBrush("AppCardAmberBackground", Color.FromRgb(69, 39, 0));
            SetBrush("AppCardRedBackground", Color.FromRgb(69, 10, 10));
            SetBrush("AppCardBlueForeground", Color.FromRgb(147, 197, 253));
            SetBrush("AppCardGreenForeground", Color.FromRgb(110, 231, 183));
            SetBrush("AppCardAmberForeground", Color.FromRgb(252, 211, 77));
            SetBrush("AppCardRedForeground", Color.FromRgb(252, 165, 165));
            SetBrush("AppErrorBackground", Color.FromRgb(69, 10, 10));
            SetBrush("AppErrorForeground", Color.FromRgb(239, 68, 68));
            SetBrush("AppSuccessBackground", Color.FromRgb(6, 78, 59));
            SetBrush("AppSuccessForeground", Color.FromRgb(16, 185, 129));
            SetBrush("AppWarningBackground", Color.FromRgb(69, 39, 0));
            SetBrush("AppWarningForeground", Color.FromRgb(245, 158, 11));
            // SidebarBackground and the error, success and warning foregrounds get the same colour
            // in both branches; only the backgrounds around them change.
            SetBrush("SidebarBackground", Color.FromRgb(15, 23, 41));
        }
        else
        {
            SetBrush("MaterialDesignPaper", Colors.White);
            SetBrush("MaterialDesignBackground", Color.FromRgb(248, 250, 252));
            SetBrush("MaterialDesignCardBackground", Colors.White);
            SetBrush("MaterialDesignSurface", Colors.White);
            SetBrush("MaterialDesignBody", Color.FromRgb(75, 89, 108));
            SetBrush("MaterialDesignBodyLight", Color.FromRgb(15, 23, 41));
            SetBrush("MaterialDesignDivider", Color.FromRgb(209, 213, 219));
            SetBrush("AppHeaderBorderBrush", Color.FromRgb(229, 231, 235));
            SetBrush("AppCardBlueBackground", Color.FromRgb(238, 242, 255));
            SetBrush("AppCardGreenBackground", Color.FromRgb(236, 253, 245));
            SetBrush("AppCardAmberBackground", Color.FromRgb(255, 251, 235));
            SetBrush("AppCardRedBackground", Color.FromRgb(255, 241, 242));
            SetBrush("AppCardBlueForeground", Color.FromRgb(79, 70, 229));
            SetBrush("AppCardGreenForeground", Color.FromRgb(5, 150, 105));
            SetBrush("AppCardAmberForeground", Color.FromRgb(217, 119, 6));
            SetBrush("AppCardRedForeground", Color.FromRgb(225, 29, 72));
            SetBrush("AppErrorBackground", Color.FromRgb(254, 226, 226));
            SetBrush("AppErrorForeground", Color.FromRgb(239, 68, 68));
            SetBrush("AppSuccessBackground", Color.FromRgb(220, 252, 231));
            SetBrush("AppSuccessForeground", Color.FromRgb(16, 185, 129));
            SetBrush("AppWarningBackground", Color.FromRgb(254, 243, 199));
            SetBrush("AppWarningForeground", Color.FromRgb(245, 158, 11));
            SetBrush("SidebarBackground", Color.FromRgb(15, 23, 41));
        }

        // These four keys are set the same way in either mode. They repeat the primary and
        // secondary colours given to the palette in ApplyBaseTheme, so app styles that use these
        // keys match the library's accents.
        SetBrush("PrimaryHueMidBrush", Color.FromRgb(59, 130, 246));
        SetBrush("PrimaryHueMidForegroundBrush", Colors.White);
        SetBrush("SecondaryHueMidBrush", Color.FromRgb(245, 158, 11));
        SetBrush("SecondaryHueMidForegroundBrush", Color.FromRgb(17, 24, 39));
    }

    private static void SetBrush(string key, Color color)
    {
        System.Windows.Application.Current.Resources[key] = new SolidColorBrush(color);
    }
}
