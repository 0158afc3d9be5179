/*
 * Code-behind that only loads the product editor's XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Inventory;

public partial class ProductEditorView : UserControl
{
    public ProductEditorView()
    {
        InitializeComponent();
    }
}
