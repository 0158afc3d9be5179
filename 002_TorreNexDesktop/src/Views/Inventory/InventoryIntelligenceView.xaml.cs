/*
 * Code-behind that only loads the inventory intelligence view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Inventory;

public partial class InventoryIntelligenceView : UserControl
{
    public InventoryIntelligenceView()
    {
        InitializeComponent();
    }
}
