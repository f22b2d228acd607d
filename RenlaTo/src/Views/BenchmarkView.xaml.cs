/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace RenlaTo.Views;

public partial class BenchmarkView : UserControl
{
    public BenchmarkView()
    {
        InitializeComponent();
    }
}
