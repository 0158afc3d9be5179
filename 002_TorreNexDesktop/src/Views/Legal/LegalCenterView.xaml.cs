/*
 * Code-behind that only loads the legal center view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Legal;

public partial class LegalCenterView : UserControl
{
    public LegalCenterView()
    {
        InitializeComponent();
    }
}
