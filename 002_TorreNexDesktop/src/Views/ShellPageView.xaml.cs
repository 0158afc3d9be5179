/*
 * Code-behind that only loads the shell page view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views;

public partial class ShellPageView : UserControl
{
    public ShellPageView()
    {
        InitializeComponent();
    }
}
