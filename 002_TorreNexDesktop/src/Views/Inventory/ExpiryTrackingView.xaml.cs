/*
 * Code-behind that only loads the expiry tracking view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Inventory;

public partial class ExpiryTrackingView : UserControl
{
    public ExpiryTrackingView()
    {
        InitializeComponent();
    }
}
