/*
 * A dialog that lists the saved diagnostic snapshots of one drive, each wrapped in a display item
 * with formatted fields. The button or a double-click stores the selected snapshot in
 * SelectedReport and sets DialogResult to true. The caller reads SelectedReport after ShowDialog
 * returns true.
 */
using System.Windows;
using System.Windows.Input;
using RenlaTo.Services.Diagnostics.Drives;

namespace RenlaTo.Views;

public partial class SavedDriveReportsWindow : Window
{
    public SavedDriveReportsWindow(
        DriveDeviceInfo drive,
        IReadOnlyList<DriveDiagnosticSnapshot> reports)
    {
        InitializeComponent();

        DriveText.Text =
            $"{drive.Model} | Seriennummer: {Fallback(drive.SerialNumber)} | {drive.CapacityText} | {drive.DriveLettersText}";

        ReportsList.ItemsSource = reports.Select(report => new SavedReportItem(report)).ToList();
        // Preselecting the first report lets Open work at once. With no reports, -1 leaves nothing
        // selected.
        ReportsList.SelectedIndex = reports.Count > 0 ? 0 : -1;
    }

    public DriveDiagnosticSnapshot? SelectedReport { get; private set; }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedReport();
    }

    private void ReportsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenSelectedReport();
    }

    private void OpenSelectedReport()
    {
        // A double-click while nothing is selected does nothing.
        if (ReportsList.SelectedItem is not SavedReportItem item)
        {
            return;
        }

        SelectedReport = item.Snapshot;
        // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog return
        // true.
        DialogResult = true;
    }

    private static string Fallback(string value)
    {
        // An empty value and the placeholder "n. v." (case ignored) both display the same
        // unavailable text.
        return string.IsNullOrWhiteSpace(value) ||
               value.Equals("n. v.", StringComparison.OrdinalIgnoreCase)
            ? "nicht verfügbar"
            : value;
    }

    private sealed class SavedReportItem
    {
        public SavedReportItem(DriveDiagnosticSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public DriveDiagnosticSnapshot Snapshot { get; }
        public string ModeText => Snapshot.Result.Mode.ToString();
        public string DateText => Snapshot.SavedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

        /// <summary>
        /// A passed result shows a fixed no-errors text instead of its own status text.
        /// </summary>
        public string StatusText =>
            Snapshot.Result.Status == DriveDiagnosticStatus.Bestanden
                ? "Keine Fehler"
                : Snapshot.Result.StatusText;

        /// <summary>
        /// Total hours are not capped at 24, so 26 h 5 min 3 s renders as "26:05:03".
        /// </summary>
        public string DurationText => $"{(int)Snapshot.Result.Duration.TotalHours:00}:{Snapshot.Result.Duration:mm\\:ss}";
        public string TestedText => FormatBytes(Snapshot.Result.TestedBytes);

        private static string FormatBytes(long bytes)
        {
            string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
            // Negative values clamp to 0 and give "0 B".
            double value = Math.Max(0, bytes);
            int index = 0;

            // The loop divides until the value drops below 1024 or TB is reached. For example,
            // 1536 becomes "1.5 KB".
            while (value >= 1024 && index < suffixes.Length - 1)
            {
                value /= 1024;
                index++;
            }

            return $"{value:0.#} {suffixes[index]}";
        }
    }
}
