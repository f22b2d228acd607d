/*
 * Code-behind for the main window; it only loads its XAML markup.
 */
using System.Windows;

namespace RenlaTo;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
