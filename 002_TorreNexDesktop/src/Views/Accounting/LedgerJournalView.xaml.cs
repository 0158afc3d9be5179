/*
 * Code-behind for the ledger journal view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace TorreNex.Desktop.Views.Accounting;

public partial class LedgerJournalView : UserControl
{
    public LedgerJournalView()
    {
        InitializeComponent();
    }
}
