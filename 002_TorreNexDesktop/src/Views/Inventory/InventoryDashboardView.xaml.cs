/*
 * Code-behind that only loads the inventory dashboard's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Inventory;

public partial class InventoryDashboardView : UserControl
{
    public InventoryDashboardView()
    {
        InitializeComponent();
    }
}
