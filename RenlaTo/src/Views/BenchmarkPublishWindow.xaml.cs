/*
 * Asks for a public ranking name before a benchmark score is published. On load it fetches the
 * earlier name, fills the box with it or the machine name, and checks it at once. After that, each
 * edit restarts a 450 ms timer, so the service is asked only once typing pauses. Each check
 * cancels the one before it, and a reply is used only if the box still holds the name that was
 * sent.
 */
using RenlaTo.Services.Benchmark;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenlaTo.Views;

public partial class BenchmarkPublishWindow : Window
{
    private readonly PcBenchmarkService _service;
    private readonly DispatcherTimer _checkTimer;
    /// <summary>
    /// The token source of the check in flight; each new check replaces it, and it is cancelled
    /// when the window closes so that a pending call stops.
    /// </summary>
    private CancellationTokenSource? _checkCancellation;
    private string _previousName = string.Empty;
    /// <summary>
    /// Stays true until Loaded has set the starting text, so setting that text does not run the
    /// typing path in TextChanged.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Holds the result of the last applied check; PublishButton_Click reads it after running a
    /// fresh check.
    /// </summary>
    private bool _nameAvailable;

    public BenchmarkPublishWindow(PcBenchmarkService service, int score)
    {
        InitializeComponent();

        _service = service;
        ScoreText.Text = score.ToString("N0");
        _checkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _checkTimer.Tick += CheckTimer_Tick;

        Loaded += BenchmarkPublishWindow_Loaded;
        Closed += (_, _) => _checkCancellation?.Cancel();
    }

    public string PublicName => PublicNameTextBox.Text.Trim();

    private async void BenchmarkPublishWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _previousName = (await _service.GetExistingPublicNameAsync(CancellationToken.None)).Trim();
        }
        catch
        {
            // Any failure of the lookup counts as no earlier name, so the box falls back to the
            // machine name.
            _previousName = string.Empty;
        }

        PublicNameTextBox.Text = string.IsNullOrWhiteSpace(_previousName)
            ? Environment.MachineName
            : _previousName;

        _initializing = false;
        PublicNameTextBox.Focus();
        PublicNameTextBox.SelectAll();
        await CheckNameAsync();
    }

    private void PublicNameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_initializing) return;

        _nameAvailable = false;
        PublishButton.IsEnabled = false;
        _checkTimer.Stop();
        _checkCancellation?.Cancel();

        var name = PublicName;
        UpdateReplacementText(name);

        // Names shorter than 5 characters after trimming never reach the service, and the button
        // stays disabled.
        if (name.Length < 5)
        {
            SetStatus("Mindestens 5 Zeichen erforderlich.", "#FFB347");
            return;
        }

        SetStatus("Name wird geprüft …", "#8094B4");
        _checkTimer.Start();
    }

    private async void CheckTimer_Tick(object? sender, EventArgs e)
    {
        _checkTimer.Stop();
        await CheckNameAsync();
    }

    private async Task CheckNameAsync()
    {
        var requestedName = PublicName;
        if (requestedName.Length < 5)
        {
            SetStatus("Mindestens 5 Zeichen erforderlich.", "#FFB347");
            return;
        }

        _checkCancellation?.Cancel();
        _checkCancellation?.Dispose();
        _checkCancellation = new CancellationTokenSource();

        try
        {
            SetStatus("Name wird geprüft …", "#8094B4");
            var result = await _service.CheckPublicNameAsync(requestedName, _checkCancellation.Token);
            // The text changed while the call was waiting, for example "Alpha1" was sent but the
            // box now reads "Alpha12", so this stale reply is dropped and the newer check sets the
            // state.
            if (!string.Equals(requestedName, PublicName, StringComparison.Ordinal)) return;

            _nameAvailable = result.Available;
            PublishButton.IsEnabled = result.Available;
            SetStatus(result.Message, result.Available ? "#25E39B" : "#FF5C7A");
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            _nameAvailable = false;
            PublishButton.IsEnabled = false;
            SetStatus("Die Live-Prüfung ist momentan nicht erreichbar.", "#FF5C7A");
        }
    }

    private async void PublishButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled first so a second click can't start another check; only an
        // available name closes the dialog with true.
        PublishButton.IsEnabled = false;
        await CheckNameAsync();
        if (!_nameAvailable) return;

        DialogResult = true;
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void UpdateReplacementText(string name)
    {
        // The notice appears only when an earlier name exists and the new name differs from it,
        // ignoring case.
        ReplacementText.Text = !string.IsNullOrWhiteSpace(_previousName) &&
                               !string.Equals(_previousName, name, StringComparison.OrdinalIgnoreCase)
            ? $"Der bisherige Rankingname „{_previousName}“ wird durch „{name}“ ersetzt."
            : string.Empty;
    }

    private void SetStatus(string text, string color)
    {
        AvailabilityText.Text = text;
        AvailabilityText.Foreground = (Brush)new BrushConverter().ConvertFromString(color)!;
        StatusDot.Fill = AvailabilityText.Foreground;
    }
}
