/*
 * Code-behind that only loads the B2B invoice view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Sales;

public partial class B2bInvoiceView : UserControl
{
    public B2bInvoiceView()
    {
        InitializeComponent();
    }
}
