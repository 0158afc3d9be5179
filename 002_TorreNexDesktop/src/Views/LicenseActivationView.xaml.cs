using System.Windows;
using TorreNex.Desktop.ViewModels;

namespace TorreNex.Desktop.Views;

/// <summary>
/// Interaction logic for LicenseActivationView.xaml
/// </summary>
public partial class LicenseActivationView : Window
{
    private readonly LicenseActivationViewModel _viewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseActivationView"/> class.
    /// </summary>
    /// <param name="viewModel">The activation view model.</param>
    public LicenseActivationView(LicenseActivationViewModel viewModel)
    {
        InitializeComponent();
        // Stored separately so HandleLoaded can reach the view model without casting DataContext.
        _viewModel = viewModel;
        DataContext = viewModel;
        // Initialisation waits for Loaded so the window is on screen before the view model starts
        // its work.
        Loaded += HandleLoaded;
    }

    /// <summary>
    /// Handles startup loading.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private async void HandleLoaded(object sender, RoutedEventArgs e)
    {
        // Runs on every Loaded event; a window that is loaded again would initialise again.
        await _viewModel.InitializeAsync();
    }
}
