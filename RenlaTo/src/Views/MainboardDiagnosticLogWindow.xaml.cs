/*
 * Asks for confirmation before closing the window while the mainboard live diagnostic is running,
 * and on confirmation stops it through the view model's stop command. CloseWithoutPrompt closes
 * the window without that question.
 */
using RenlaTo.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace RenlaTo.Views
{
    public partial class MainboardDiagnosticLogWindow : Window
    {
        private bool _closeWithoutPrompt;

        public MainboardDiagnosticLogWindow()
        {
            InitializeComponent();
        }

        public void CloseWithoutPrompt()
        {
            // The flag is set before Close so that OnClosing skips the question.
            _closeWithoutPrompt = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The question is asked only when the data context is a DiagnosticsViewModel whose
            // diagnostic is running.
            if (!_closeWithoutPrompt &&
                DataContext is DiagnosticsViewModel vm &&
                vm.IsMainboardDiagnosticRunning)
            {
                var result = MessageBox.Show(
                    this,
                    "Die Mainboard-Live-Diagnose läuft noch. Wenn du dieses Fenster schließt, wird die Diagnose gestoppt.\n\n" +
                    "Diagnose wirklich stoppen und Fenster schließen?",
                    "Mainboard-Diagnose stoppen",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.OK)
                {
                    // Cancelling keeps the window open and the diagnostic running.
                    e.Cancel = true;
                    return;
                }

                // The stop runs only when the command allows it; the window closes either way.
                if (vm.StopMainboardDiagnosticCommand.CanExecute(null))
                    vm.StopMainboardDiagnosticCommand.Execute(null);
            }

            base.OnClosing(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
