/*
 * Code-behind for the additional diagnostics view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RenlaTo.Views;

public partial class AdditionalDiagnosticsView : UserControl
{
    public AdditionalDiagnosticsView()
    {
        InitializeComponent();
    }
}
