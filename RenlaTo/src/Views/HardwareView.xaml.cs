using System.Windows.Controls;

namespace RenlaTo.Views
{
    public partial class HardwareView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HardwareView"/> control.
        /// </summary>
        public HardwareView()
        {
            // Builds the XAML layout; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
