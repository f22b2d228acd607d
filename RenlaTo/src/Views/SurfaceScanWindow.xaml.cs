/*
 * Shows a running surface scan in a window that is driven from outside: ApplyProgress is called
 * for each progress report and Complete once with the result. ApplyProgress rebuilds the block map
 * when a scan initializes, colours at most one cell per report, and refreshes every text line. The
 * _isCompleted flag is shared by Complete, the button handler and OnClosing. Before completion,
 * both the button and closing the window invoke the cancel callback; after completion the button
 * only closes the window. Each BlockCell takes its brushes from a static palette keyed by status.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using RenlaTo.Helpers;
using RenlaTo.Services.Diagnostics.Drives;
using RenlaTo.Services.Diagnostics.Memory;

namespace RenlaTo.Views;

/// <summary>
/// Live view of a full surface scan: block map, speed, counters and remaining time. Cancel (or
/// closing the window while the scan runs) stops the scan; after completion the button closes.
/// </summary>
public partial class SurfaceScanWindow : Window
{
    /// <summary>
    /// Numbers use German separators, so 1234.5 formatted as N1 becomes "1.234,5".
    /// </summary>
    private static readonly CultureInfo GermanCulture = CultureInfo.GetCultureInfo("de-DE");
    private readonly ObservableCollection<BlockCell> _blocks = [];
    private readonly Action _cancelRequested;
    private readonly bool _showRegeneration;
    private bool _isCompleted;

    public SurfaceScanWindow(SurfaceScanSessionInfo sessionInfo, Action cancelRequested, bool isUltimateUnlocked, bool sectorRegenerationEnabled)
    {
        InitializeComponent();
        _cancelRequested = cancelRequested;
        // Regeneration counters appear in the counter line only when both flags are true.
        _showRegeneration = isUltimateUnlocked && sectorRegenerationEnabled;
        BlockMap.ItemsSource = _blocks;
        DriveText.Text = $"{sessionInfo.Drive.Model} | {FormatBytes(sessionInfo.TotalBytes)}";
        // A default SurfaceScanProgress supplies the mode text shown before the first report
        // arrives.
        ModeText.Text = new SurfaceScanProgress().ModeText;
        TargetText.Text = $"Datenträger {sessionInfo.Drive.DriveLettersText} | Disk {sessionInfo.Drive.DiskNumber}";
        MessageText.Text = "Oberflächenprüfung wird vorbereitet.";
    }

    public void ApplyProgress(SurfaceScanProgress progress)
    {
        // The map is rebuilt when the cell count differs, for example 0 cells against 1000 blocks.
        // It is also rebuilt after a finished scan, even when a reused window already holds the
        // same 1000 cells.
        if (progress.IsInitialized && (_isCompleted || _blocks.Count != progress.BlockCount))
        {
            // A new scan, also in a reused window, starts with fresh cells in the running state.
            _blocks.Clear();
            for (var index = 0; index < progress.BlockCount; index++)
            {
                _blocks.Add(new BlockCell(index));
            }

            _isCompleted = false;
            CancelButton.Content = "Abbrechen";
            CancelButton.IsEnabled = true;
            MessageText.Text = "Oberflächenprüfung wird vorbereitet.";
            MessageText.Foreground = (Brush)new BrushConverter().ConvertFromString("#A8B9D8")!;
        }

        // An index outside the map, such as -1, updates no cell, but the text lines below still
        // refresh.
        if (progress.BlockIndex >= 0 && progress.BlockIndex < _blocks.Count)
        {
            _blocks[progress.BlockIndex].Apply(progress.BlockStatus);
        }

        ModeText.Text = progress.ModeText;
        TargetText.Text = $"{progress.RawTargetKind}: {progress.RawTargetPath}";
        ScanProgressBar.Value = progress.ProgressPercent;
        ProgressText.Text = progress.ProgressPercent.ToString("N1", GermanCulture) + " %";
        // A speed of zero or less is shown as "n. v." instead of a number.
        SpeedText.Text = progress.CurrentSpeedMbPerSecond > 0 ? progress.CurrentSpeedMbPerSecond.ToString("N1", GermanCulture) + " MB/s" : "n. v.";
        BytesText.Text = $"{FormatBytes(progress.ScannedBytes)} / {FormatBytes(progress.TotalBytes)}";
        // Hours come from TotalHours, so they run past 24 instead of wrapping. For example, 1 day
        // 3 h 5 min 9 s gives 27.08 hours, cut to 27, which shows as "27:05:09".
        TimeText.Text = $"{(int)progress.Elapsed.TotalHours:00}:{progress.Elapsed:mm\\:ss} / {(progress.EstimatedRemaining is TimeSpan remaining ? $"{(int)remaining.TotalHours:00}:{remaining:mm\\:ss}" : "n. v.")}";
        CountersText.Text = $"Position {FormatBytes(progress.CurrentPositionBytes)} | Geprüft {progress.CheckedBlocks:N0} / {progress.BlockCount:N0} Blöcke | Langsam {progress.SlowBlocks:N0} | Lesefehler {progress.ReadErrors:N0} | Übersprungen {progress.SkippedBlocks:N0}"
            + (_showRegeneration ? $" | Regeneration: Versuche {progress.RegenerationAttempts:N0}, erfolgreich {progress.RegeneratedBlocks:N0}, fehlgeschlagen {progress.RegenerationFailures:N0}" : string.Empty);
        // A blank message keeps the previous text, such as the preparation note or "Abbruch
        // angefordert …".
        if (!string.IsNullOrWhiteSpace(progress.Message))
        {
            MessageText.Text = progress.Message;
        }
    }

    public void Complete(DriveDiagnosticResult result)
    {
        // With this flag set, closing the window no longer invokes the cancel callback, and the
        // button closes the window.
        _isCompleted = true;
        MessageText.Text = $"{result.SurfaceStatusText}: {result.SurfaceStatusMessage}";
        MessageText.Foreground = (Brush)new BrushConverter().ConvertFromString(result.SurfaceStatusBrush)!;
        CancelButton.Content = "Schließen";
        CancelButton.IsEnabled = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The close itself goes ahead; an unfinished scan is only asked to stop.
        if (!_isCompleted)
        {
            _cancelRequested();
        }

        base.OnClosing(e);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isCompleted)
        {
            Close();
            return;
        }

        _cancelRequested();
        // Disabling the button stops further requests from it. Closing the window before
        // completion still invokes the callback again through OnClosing.
        CancelButton.IsEnabled = false;
        MessageText.Text = "Abbruch angefordert …";
    }

    private static string FormatBytes(long bytes) => RamStabilityTestService.FormatBytes(bytes);

    /// <summary>
    /// One cell of the block map, coloured by its status in the palette of the RAM test blocks.
    /// </summary>
    private sealed class BlockCell(int index) : ObservableObject
    {
        /// <summary>
        /// Fill and Border both look up the current status here, so every status a cell can receive
        /// needs an entry.
        /// </summary>
        private static readonly Dictionary<SurfaceScanBlockStatus, (Brush Fill, Brush Border)> Palette = new()
        {
            [SurfaceScanBlockStatus.Pending] = (Create("#0A1322"), Create("#1E334F")),
            [SurfaceScanBlockStatus.Scanning] = (Create("#123E52"), Create("#17D8FF")),
            [SurfaceScanBlockStatus.Good] = (Create("#103540"), Create("#25E0A5")),
            [SurfaceScanBlockStatus.Slow] = (Create("#3A2E12"), Create("#FFBD45")),
            [SurfaceScanBlockStatus.Regenerated] = (Create("#2A213F"), Create("#8C5CFF")),
            [SurfaceScanBlockStatus.ReadError] = (Create("#3A1222"), Create("#FF4D78")),
            [SurfaceScanBlockStatus.Skipped] = (Create("#1A2233"), Create("#A8B9D8")),
            [SurfaceScanBlockStatus.Cancelled] = (Create("#1A1D24"), Create("#5A6273"))
        };

        private SurfaceScanBlockStatus _status;

        public Brush Fill => Palette[_status].Fill;

        public Brush Border => Palette[_status].Border;

        /// <summary>
        /// The index is zero-based, so the first cell shows "Block 1".
        /// </summary>
        public string ToolTip => $"Block {index + 1:N0}: {_status}";

        /// <summary>
        /// All three bound properties derive from _status, so each one raises its own change
        /// notification.
        /// </summary>
        public void Apply(SurfaceScanBlockStatus status)
        {
            _status = status;
            OnPropertyChanged(nameof(Fill));
            OnPropertyChanged(nameof(Border));
            OnPropertyChanged(nameof(ToolTip));
        }

        private static Brush Create(string color)
        {
            var brush = (Brush)new BrushConverter().ConvertFromString(color)!;
            // A frozen brush cannot be modified, which lets the same instance be shared by every
            // cell with that status.
            brush.Freeze();
            return brush;
        }
    }
}
