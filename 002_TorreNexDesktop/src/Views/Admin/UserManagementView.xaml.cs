using System.Windows;
using System.Windows.Controls;
using TorreNex.Desktop.ViewModels.Admin;

namespace TorreNex.Desktop.Views.Admin;

public partial class UserManagementView : UserControl
{
    public UserManagementView()
    {
        // The DataContext is expected to be inherited or set by the host.
        InitializeComponent();
    }

    /// <summary>
    /// Handles the PasswordChanged event of the NewPasswordBox.
    /// </summary>
    /// <param name="sender">The control that fired the event.</param>
    /// <param name="e">The routed event arguments.</param>
    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // A password change is dropped when the DataContext is not a UserManagementViewModel.
        if (DataContext is UserManagementViewModel viewModel)
        {
            // PasswordBox.Password cannot be bound, so each change is copied into the view model
            // here.
            viewModel.NewPassword = ((PasswordBox)sender).Password;
        }
    }
}
