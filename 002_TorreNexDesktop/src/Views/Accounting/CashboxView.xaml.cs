/*
 * Code-behind for the cashbox view. The second constructor builds the XAML layout, then attaches
 * the given view model.
 */
using System.Windows.Controls;
using TorreNex.Desktop.ViewModels.Accounting;

namespace TorreNex.Desktop.Views.Accounting;

public partial class CashboxView : UserControl
{
    public CashboxView()
    {
        InitializeComponent();
    }

    public CashboxView(CashboxViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
