// Stand-in for MaterialDesignThemes.Wpf.PackIcon (package not served): shows the kind as a Segoe MDL2 Assets glyph.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : ContentControl
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind),
        typeof(PackIconKind),
        typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), (d, _) => ((PackIcon)d).UpdateGlyph()));

    private readonly TextBlock _glyph = new()
    {
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    public PackIcon()
    {
        Content = _glyph;
        UpdateGlyph();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private void UpdateGlyph()
    {
        // Two kinds share one glyph, and an unlisted kind gives empty text, so nothing shows,
        // unlike the library, which draws each kind's own vector icon.
        _glyph.Text = Kind switch
        {
            PackIconKind.ViewDashboardOutline => "\uECA5",
            PackIconKind.CartOutline => "\uE7BF",
            PackIconKind.CashRegister => "\uE8EF",
            PackIconKind.PackageVariant => "\uE7B8",
            PackIconKind.Analytics => "\uE9D2",
            PackIconKind.Warehouse => "\uE719",
            PackIconKind.CalendarClockOutline => "\uEC92",
            PackIconKind.BarcodeScan => "\uED14",
            PackIconKind.Receipt => "\uE8A5",
            PackIconKind.AccountGroupOutline => "\uE716",
            PackIconKind.ChartBar => "\uE9D2",
            PackIconKind.CashMinus => "\uE738",
            PackIconKind.BookOpenPageVariant => "\uE736",
            PackIconKind.DatabaseCogOutline => "\uEDA2",
            PackIconKind.DeleteRestore => "\uE74D",
            PackIconKind.AccountServiceOutline => "\uE8D7",
            PackIconKind.AccountOutline => "\uE77B",
            PackIconKind.CogOutline => "\uE713",
            _ => ""
        };
    }
}
