/*
 * Code-behind that only loads the XAML-defined network view.
 */
using System.Windows.Controls;

namespace RenlaTo.Views;

public partial class NetworkView : UserControl
{
    public NetworkView()
    {
        InitializeComponent();
    }
}
