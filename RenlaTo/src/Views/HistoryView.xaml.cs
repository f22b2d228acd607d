using System.Windows.Controls;

namespace RenlaTo.Views
{
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryView"/> control.
        /// </summary>
        public HistoryView()
        {
            // Builds the XAML layout; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
