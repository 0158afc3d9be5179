using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Admin;

/// <summary>
/// Interaction logic for ProfileView.xaml
/// </summary>
public partial class ProfileView : UserControl
{
    public ProfileView()
    {
        // No code-behind logic; bindings live in the XAML.
        InitializeComponent();
    }
}
