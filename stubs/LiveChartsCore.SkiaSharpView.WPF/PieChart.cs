// Stand-in for LiveChartsCore.SkiaSharpView.WPF.PieChart (package not served): holds the series, draws no chart.
namespace LiveChartsCore.SkiaSharpView.WPF;

public class PieChart : Chart
{
}
