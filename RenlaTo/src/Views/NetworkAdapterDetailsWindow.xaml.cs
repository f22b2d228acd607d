/*
 * Shows one network adapter's details: the adapter becomes the DataContext for the XAML bindings,
 * its name goes in the title, and the button closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using RenlaTo.Services.Diagnostics.Network;

namespace RenlaTo.Views;

public partial class NetworkAdapterDetailsWindow : Window
{
    public NetworkAdapterDetailsWindow(NetworkAdapterInfo adapter)
    {
        InitializeComponent();
        DataContext = adapter;
        Title = "Netzwerkadapter Details - " + adapter.Name;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
