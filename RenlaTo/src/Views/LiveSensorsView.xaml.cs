using System.Windows.Controls;

namespace RenlaTo.Views;

/// <summary>
/// The whole Sensors page; SensorsView hosts it, so it inherits the SensorsViewModel as DataContext.
/// </summary>
public partial class LiveSensorsView : UserControl
{
    public LiveSensorsView()
    {
        InitializeComponent();
    }
}
