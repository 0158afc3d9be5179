namespace TorreNex.Desktop.ViewModels.Accounting;

/// <summary>One row of the Profit &amp; Loss statement grid.</summary>
public sealed record ProfitLossRowViewModel(string Section, string Name, decimal Amount, bool IsTotal = false);
