/*
 * Code-behind for the alerts view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace RenlaTo.Views;

public partial class AlertsView : UserControl
{
    public AlertsView()
    {
        InitializeComponent();
    }
}
