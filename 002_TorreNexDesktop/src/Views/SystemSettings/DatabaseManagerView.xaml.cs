/*
 * Database manager view: the parameterless constructor only builds the layout, while the overload
 * also attaches the given view model.
 */
using System.Windows.Controls;
using TorreNex.Desktop.ViewModels.SystemSettings;

namespace TorreNex.Desktop.Views.SystemSettings;

public partial class DatabaseManagerView : UserControl
{
    public DatabaseManagerView()
    {
        InitializeComponent();
    }

    public DatabaseManagerView(DatabaseManagerViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
