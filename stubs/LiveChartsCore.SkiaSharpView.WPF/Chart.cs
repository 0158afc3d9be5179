// Stand-in for the LiveChartsCore.SkiaSharpView.WPF chart controls (package not served): holds the series and shows their names, draws no chart.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveChartsCore.SkiaSharpView.WPF;

public abstract class Chart : Control
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series),
        typeof(IEnumerable<ISeries>),
        typeof(Chart),
        new FrameworkPropertyMetadata(null, (d, _) => ((Chart)d).UpdateText()));

    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    protected Chart()
    {
        AddVisualChild(_text);
    }

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _text;

    protected override Size MeasureOverride(Size constraint)
    {
        _text.Measure(constraint);
        return _text.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _text.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void UpdateText()
    {
        _text.Text = string.Join(Environment.NewLine, Series?.Select(series => series.Name) ?? []);
    }
}
