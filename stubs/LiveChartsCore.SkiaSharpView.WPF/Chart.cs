// Stand-in for the LiveChartsCore.SkiaSharpView.WPF chart controls (package not served): holds the series and shows their names, draws no chart.
using System.Windows;
using System.Windows.Controls;

namespace LiveChartsCore.SkiaSharpView.WPF;

public abstract class Chart : ContentControl
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series),
        typeof(IEnumerable<ISeries>),
        typeof(Chart),
        new FrameworkPropertyMetadata(null, (d, _) => ((Chart)d).UpdateText()));

    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    protected Chart()
    {
        Content = _text;
    }

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    private void UpdateText()
    {
        _text.Text = string.Join(Environment.NewLine, Series?.Select(series => series.Name) ?? []);
    }
}
