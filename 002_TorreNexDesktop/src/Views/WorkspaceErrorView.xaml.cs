/*
 * Code-behind that only loads the workspace error view's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views;

public partial class WorkspaceErrorView : UserControl
{
    public WorkspaceErrorView()
    {
        InitializeComponent();
    }
}
