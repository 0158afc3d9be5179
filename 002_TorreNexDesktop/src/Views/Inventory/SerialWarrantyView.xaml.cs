/*
 * Code-behind that only loads the serial warranty view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Inventory;

public partial class SerialWarrantyView : UserControl
{
    public SerialWarrantyView()
    {
        InitializeComponent();
    }
}
