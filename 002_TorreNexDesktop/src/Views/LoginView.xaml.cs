/*
 * Login window that binds the view model, moves the window while the left button is dragged, and
 * exits the whole application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreNex.Desktop.ViewModels;

namespace TorreNex.Desktop.Views;

public partial class LoginView : Window
{
    public LoginView(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Copies the box's text into the view model on every change, since it cannot be bound
    /// directly; nothing is stored unless the data context is a LoginViewModel.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.Password = ((PasswordBox)sender).Password;
        }
    }
}
