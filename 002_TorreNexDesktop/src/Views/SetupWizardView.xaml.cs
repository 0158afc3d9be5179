/*
 * Setup wizard window that only loads its layout and binds the supplied view model.
 */
using System.Windows;
using TorreNex.Desktop.ViewModels;

namespace TorreNex.Desktop.Views;

public partial class SetupWizardView : Window
{
    public SetupWizardView(SetupWizardViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
