/*
 * Code-behind that only loads the XAML-defined splash window.
 */
using System.Windows;

namespace RenlaTo.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
