/*
 * Code-behind that only loads the stock entry view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Inventory;

public partial class StockEntryView : UserControl
{
    public StockEntryView()
    {
        InitializeComponent();
    }
}
