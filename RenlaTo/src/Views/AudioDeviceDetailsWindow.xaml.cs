/*
 * Shows one audio device in a window: the device fills in its details before it becomes the
 * binding source, and its name goes into the title.
 */
using RenlaTo.Services.Diagnostics.Audio;
using System.Windows;

namespace RenlaTo.Views;

public partial class AudioDeviceDetailsWindow : Window
{
    public AudioDeviceDetailsWindow(AudioDeviceInfo device)
    {
        InitializeComponent();

        device.PopulateDetails();
        DataContext = device;
        Title = "Audiogerät Details - " + device.Name;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
