/*
 * Hosts the injected main view model as the window's data context and starts its asynchronous
 * initialization once the window has loaded.
 */
using System.Windows;
using TorreNex.Desktop.ViewModels;

namespace TorreNex.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        Loaded += HandleLoaded;
    }

    private async void HandleLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }
}
