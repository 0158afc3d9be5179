using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorreNex.Desktop.Views.Sales;

/// <summary>
/// Interaction logic for PosCheckoutControl.xaml
/// </summary>
public partial class PosCheckoutControl : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PosCheckoutControl"/> class.
    /// </summary>
    public PosCheckoutControl()
    {
        InitializeComponent();
        // Focus is taken on Loaded because the control cannot receive focus before it is in the
        // visual tree.
        Loaded += HandleLoaded;
    }

    /// <summary>
    /// Occurs when the checkout control is completely rendered and loaded.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The routed event arguments.</param>
    private void HandleLoaded(object sender, RoutedEventArgs e)
    {
        // Focus sets logical focus and Keyboard.Focus sets keyboard focus, so key presses reach
        // this control once it loads.
        Focus();
        Keyboard.Focus(this);
    }
}
