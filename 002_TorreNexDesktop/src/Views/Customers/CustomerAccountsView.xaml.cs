/*
 * Customer accounts view: the parameterless constructor only builds the layout, while the overload
 * also attaches the given view model.
 */
using System.Windows.Controls;
using TorreNex.Desktop.ViewModels.Customers;

namespace TorreNex.Desktop.Views.Customers;

public partial class CustomerAccountsView : UserControl
{
    public CustomerAccountsView()
    {
        InitializeComponent();
    }

    public CustomerAccountsView(CustomerAccountsViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
