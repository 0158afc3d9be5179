/*
 * Code-behind that only loads the godown management view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Inventory;

public partial class GodownManagementView : UserControl
{
    public GodownManagementView()
    {
        InitializeComponent();
    }
}
