// Stand-in for MaterialDesignThemes.Wpf.Snackbar (package not served): lists the current messages of its queue as text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class Snackbar : ItemsControl
{
    public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
        nameof(MessageQueue),
        typeof(SnackbarMessageQueue),
        typeof(Snackbar),
        new FrameworkPropertyMetadata(null, (d, e) => ((Snackbar)d).ItemsSource = (e.NewValue as SnackbarMessageQueue)?.Messages));

    public Snackbar()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding());
        text.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(50, 50, 50)));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.PaddingProperty, new Thickness(16, 10, 16, 10));
        border.SetValue(Border.MarginProperty, new Thickness(0, 4, 0, 0));
        border.AppendChild(text);
        // Every current message is shown at once as its ToString text, with no action button,
        // unlike the library Snackbar, which shows one message at a time.
        ItemTemplate = new DataTemplate { VisualTree = border };
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }
}
