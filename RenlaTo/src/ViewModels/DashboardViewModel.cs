/*
 * Drives a hardware dashboard. Devices are detected once, and then each refresh pulls the latest
 * sensor readings, evaluates alerts against the settings, rebuilds six fixed summary metrics with
 * rolling history, and builds a sorted temperature list. It also sends one notification per newly
 * active alert. Refreshes come from a background-priority timer or the refresh command, and a flag
 * stops them from overlapping. Language changes re-translate the same resource keys in place,
 * without fetching readings again. InitializeAsync starts the timer; Dispose stops it and detaches
 * from the static language event.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using RenlaTo.Helpers;
using RenlaTo.Models;
using RenlaTo.Services.Hardware;
using RenlaTo.Services.Localization;
using RenlaTo.Services.Monitoring;
using RenlaTo.Services.Notifications;

namespace RenlaTo.ViewModels;

public sealed class DashboardViewModel : BaseViewModel
{
  private readonly IHardwareDetectionService _hardwareDetectionService;
  private readonly ISensorMonitoringService _sensorMonitoringService;
  private readonly IAlertService _alertService;
  private readonly INotificationService _notificationService;
  private readonly AppSettings _settings;
  private readonly DispatcherTimer _timer;
  /// <summary>
  /// Re-entrancy guard checked at the top of RefreshAsync, so a timer tick that arrives while an
  /// earlier refresh is still awaiting is dropped rather than run twice.
  /// </summary>
  private bool _isRefreshing;
  /// <summary>
  /// Starts empty so that RefreshAsync can detect devices lazily if it runs before InitializeAsync
  /// has filled this.
  /// </summary>
  private IReadOnlyList<HardwareDevice> _devices = Array.Empty<HardwareDevice>();
  /// <summary>
  /// Kept separately from the text so a language change can re-format the same moment; null means
  /// no refresh has finished yet.
  /// </summary>
  private DateTime? _lastUpdatedAt;
  private string _lastUpdatedText = LocalizationManager.Text("Dashboard.LastUpdatedNever");

  /// <summary>
  /// Raised only at the end of a refresh that completed without throwing, after every collection
  /// below has been rebuilt.
  /// </summary>
  public event EventHandler? SensorReadingsUpdated;

  public ObservableCollection<DashboardMetric> Metrics { get; }
  public ObservableCollection<SensorReading> SensorReadings { get; } = new();
  public ObservableCollection<SensorReading> DashboardTemperatureReadings { get; } = new();
  public AsyncRelayCommand RefreshCommand { get; }

  public string LastUpdatedText
  {
    get => _lastUpdatedText;
    private set => SetProperty(ref _lastUpdatedText, value);
  }

  public DashboardViewModel(
    IHardwareDetectionService hardwareDetectionService,
    ISensorMonitoringService sensorMonitoringService,
    IAlertService alertService,
    INotificationService notificationService,
    AppSettings settings)
  {
    _hardwareDetectionService = hardwareDetectionService;
    _sensorMonitoringService = sensorMonitoringService;
    _alertService = alertService;
    _notificationService = notificationService;
    _settings = settings;

    DisplayName = LocalizationManager.Text("Nav.Dashboard");
    LocalizationManager.LanguageChanged += OnLanguageChanged;
    // The command is disabled while IsBusy is set, and RefreshAsync raises CanExecuteChanged when
    // it sets and clears that flag.
    RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
    Metrics = CreateMetricSet();

    // The interval is read from settings here and again in ApplySettings, so later edits to the
    // settings only take effect when ApplySettings is called.
    _timer = new DispatcherTimer(DispatcherPriority.Background)
    {
      Interval = TimeSpan.FromSeconds(_settings.MonitoringIntervalSeconds)
    };
    _timer.Tick += OnTimerTick;
  }

  /// <summary>
  /// Detection runs first, then one immediate refresh, and only then does the timer start, so the
  /// first tick never runs with an empty device list.
  /// </summary>
  public override async Task InitializeAsync(CancellationToken cancellationToken = default)
  {
    _devices = await _hardwareDetectionService.DetectDevicesAsync(cancellationToken);
    await RefreshAsync();
    ApplySettings();
    _timer.Start();
  }

  public async Task RefreshAsync()
  {
    // Returning early here means an overlapping call neither waits for nor repeats the refresh
    // already in progress.
    if (_isRefreshing)
    {
      return;
    }

    try
    {
      _isRefreshing = true;
      IsBusy = true;
      StatusMessage = LocalizationManager.Text("Dashboard.StatusUpdating");
      RefreshCommand.RaiseCanExecuteChanged();

      // Retries detection on every refresh until at least one device is found.
      if (_devices.Count == 0)
      {
        _devices = await _hardwareDetectionService.DetectDevicesAsync();
      }

      // This copy must be taken before EvaluateReadingsAsync changes the alert list.
      var previousAlerts = _alertService.ActiveAlerts.ToList();
      var readings = await _sensorMonitoringService.GetLatestReadingsAsync(_devices);
      // The collection is cleared and refilled rather than replaced, so bindings to the same
      // instance keep working.
      SensorReadings.Clear();
      foreach (var reading in readings)
      {
        SensorReadings.Add(reading);
      }

      // The alerts are evaluated first, so the alert metric built below shows the new count.
      await _alertService.EvaluateReadingsAsync(readings, _settings);
      // Built from the full reading set, independent of the metric updates that follow.
      UpdateDashboardTemperatureReadings(readings);
      UpdateMetrics(readings);

      // The new alerts are the active ones that were not active before evaluation, wherever they
      // stand in the list; alerts cleared meanwhile do not hide them.
      var newAlerts = _alertService.ActiveAlerts.Except(previousAlerts).ToList();
      foreach (var alert in newAlerts)
      {
        // Notifications are awaited one by one, in the order the alert service lists them.
        await _notificationService.NotifyAsync(alert);
      }

      _lastUpdatedAt = DateTime.Now;
      LastUpdatedText = LocalizationManager.Format("Dashboard.LastUpdatedFormat", _lastUpdatedAt.Value);
      StatusMessage = LocalizationManager.Text("Dashboard.StatusMonitoringActive");
      // Listeners see the refreshed collections, because every update above has completed before
      // the event fires.
      SensorReadingsUpdated?.Invoke(this, EventArgs.Empty);
    }
    finally
    {
      // Runs even when detection, monitoring or notification throws, so the guard and the command
      // are never left locked.
      IsBusy = false;
      _isRefreshing = false;
      RefreshCommand.RaiseCanExecuteChanged();
    }
  }

  /// <summary>
  /// Only the timer interval is re-read here; the readings and metrics are not recalculated.
  /// </summary>
  public void ApplySettings()
  {
    _timer.Interval = TimeSpan.FromSeconds(_settings.MonitoringIntervalSeconds);
  }

  /// <summary>
  /// Unsubscribing from the static language event matters: otherwise the static event keeps this
  /// instance alive and calls it after disposal.
  /// </summary>
  public override void Dispose()
  {
    _timer.Stop();
    _timer.Tick -= OnTimerTick;
    LocalizationManager.LanguageChanged -= OnLanguageChanged;
  }

  /// <summary>
  /// The handler is async void because the timer's event signature requires a void return.
  /// </summary>
  private async void OnTimerTick(object? sender, EventArgs e)
  {
    await RefreshAsync();
  }

  /// <summary>
  /// The Id values are the lookup keys used by SetMetricText, UpdateMetric, UpdateAlertMetric, the
  /// history seeding and the status-text switches, so all of those must change together.
  /// </summary>
  private static ObservableCollection<DashboardMetric> CreateMetricSet()
  {
    return new ObservableCollection<DashboardMetric>
    {
      new()
      {
        Id = "cpu-load",
        Title = LocalizationManager.Text("Dashboard.MetricCpuLoad"),
        Unit = "%",
        Subtitle = LocalizationManager.Text("Dashboard.MetricCpuSubtitle")
      },
      new()
      {
        Id = "ram-usage",
        Title = LocalizationManager.Text("Dashboard.MetricRamUsage"),
        Unit = "%",
        Subtitle = LocalizationManager.Text("Dashboard.MetricPhysicalMemory")
      },
      new()
      {
        Id = "gpu-load",
        Title = LocalizationManager.Text("Dashboard.MetricGpuLoad"),
        Unit = "%",
        Subtitle = LocalizationManager.Text("Dashboard.MetricGpuCoreLoad")
      },
      new()
      {
        Id = "drive-usage",
        Title = LocalizationManager.Text("Dashboard.MetricDriveUsage"),
        Unit = "%",
        Subtitle = LocalizationManager.Text("Dashboard.MetricSystemDrive")
      },
      new()
      {
        Id = "network-throughput",
        Title = LocalizationManager.Text("Dashboard.MetricNetworkThroughput"),
        Unit = "MB/s",
        Subtitle = LocalizationManager.Text("Dashboard.MetricActiveAdapters")
      },
      new()
      {
        Id = "active-alerts",
        Title = LocalizationManager.Text("Dashboard.MetricAlerts"),
        Unit = "",
        Subtitle = LocalizationManager.Text("Dashboard.MetricRealReadings")
      }
    };
  }

  /// <summary>
  /// Re-translates all visible text without new readings. The status texts are recomputed from the
  /// stored values, and the temperature list is rebuilt from the last readings so its placeholder
  /// names are re-translated too.
  /// </summary>
  private void OnLanguageChanged(object? sender, EventArgs e)
  {
    DisplayName = LocalizationManager.Text("Nav.Dashboard");
    LastUpdatedText = _lastUpdatedAt.HasValue
      ? LocalizationManager.Format("Dashboard.LastUpdatedFormat", _lastUpdatedAt.Value)
      : LocalizationManager.Text("Dashboard.LastUpdatedNever");
    ApplyMetricLocalization();

    foreach (var metric in Metrics)
    {
      UpdateMetricStatusText(metric);
    }

    UpdateDashboardTemperatureReadings(SensorReadings);
  }

  private void ApplyMetricLocalization()
  {
    SetMetricText("cpu-load", "Dashboard.MetricCpuLoad", "Dashboard.MetricCpuSubtitle");
    SetMetricText("ram-usage", "Dashboard.MetricRamUsage", "Dashboard.MetricPhysicalMemory");
    SetMetricText("gpu-load", "Dashboard.MetricGpuLoad", "Dashboard.MetricGpuCoreLoad");
    SetMetricText("drive-usage", "Dashboard.MetricDriveUsage", "Dashboard.MetricSystemDrive");
    SetMetricText("network-throughput", "Dashboard.MetricNetworkThroughput", "Dashboard.MetricActiveAdapters");
    SetMetricText("active-alerts", "Dashboard.MetricAlerts", "Dashboard.MetricRealReadings");
  }

  /// <summary>
  /// A missing id is ignored silently. The subtitle is treated as a resource key only when it
  /// starts with "Dashboard."; any other value is used as literal text.
  /// </summary>
  private void SetMetricText(string id, string titleKey, string subtitleKeyOrText)
  {
    var metric = Metrics.FirstOrDefault(item => item.Id == id);
    if (metric is null)
    {
      return;
    }

    metric.Title = LocalizationManager.Text(titleKey);
    metric.Subtitle = subtitleKeyOrText.StartsWith("Dashboard.", StringComparison.Ordinal)
      ? LocalizationManager.Text(subtitleKeyOrText)
      : subtitleKeyOrText;
  }

  /// <summary>
  /// Every metric is reset to "waiting" first, so a metric whose sensor is missing from this batch
  /// shows as unavailable rather than keeping stale values.
  /// </summary>
  private void UpdateMetrics(IReadOnlyList<SensorReading> readings)
  {
    foreach (var metric in Metrics)
    {
      metric.IsAvailable = false;
      metric.TextValue = string.Empty;
      metric.Progress = 0;
      metric.Status = MetricStatus.Info;
      metric.StatusText = LocalizationManager.Text("Dashboard.StatusWaitingForReadings");
    }

    UpdateMetric(readings, "sensor-cpu-load", "cpu-load", value => value);
    UpdateMetric(readings, "sensor-ram-usage", "ram-usage", value => value);
    UpdateMetric(readings, "sensor-gpu-load", "gpu-load", value => value);
    UpdateMetric(readings, "sensor-drive-usage", "drive-usage", value => value);
    // Converts throughput in MB/s to a bar percentage against a 125 MB/s full scale. For example,
    // 25 MB/s gives 25 / 125 * 100 = 20, and anything at or above 125 is clamped to 100.
    UpdateMetric(readings, "sensor-network-throughput", "network-throughput", value => Math.Clamp(value / 125.0 * 100, 0, 100));
    // Uses the alert list after EvaluateReadingsAsync, which RefreshAsync awaits before calling
    // this method.
    UpdateAlertMetric();

    foreach (var metric in Metrics)
    {
      UpdateMetricStatusText(metric);
      AppendHistorySample(metric);
    }
  }

  /// <summary>
  /// For the CPU and GPU, an explicit sensor id with a positive value wins. Otherwise the
  /// best-scoring matching temperature is used. Mainboard and drives always end up with an entry,
  /// using a NaN placeholder when nothing matches.
  /// </summary>
  private void UpdateDashboardTemperatureReadings(IReadOnlyList<SensorReading> readings)
  {
    var dashboardReadings = new List<SensorReading>();

    AddIfAvailable(dashboardReadings, SelectValidReadingById(readings, "sensor-cpu-temp")
      ?? SelectGeneralTemperature(readings, reading => IsHardwareCategory(reading, "Cpu") || LooksLikeCpuTemperature(reading), ["package", "tctl", "tdie", "cpu", "die", "socket", "core"]));

    AddIfAvailable(dashboardReadings, SelectValidReadingById(readings, "sensor-gpu-temp")
      ?? SelectGeneralTemperature(readings, reading => IsHardwareCategory(reading, "Gpu"), ["gpu core", "core", "edge", "temperature", "hot spot", "junction"]));

    // Unlike CPU and GPU, the mainboard has no explicit sensor id to try first.
    var mainboardTemperature = SelectGeneralTemperature(readings, IsMainboardReading,
      ["system", "motherboard", "mainboard", "board", "chipset", "pch", "vrm", "systin", "tmpin", "aux"]);
    AddIfAvailable(dashboardReadings, mainboardTemperature);

    if (mainboardTemperature is null)
    {
      dashboardReadings.Add(CreateUnavailableTemperatureReading(
        "sensor-mainboard-temp-unavailable",
        "Mainboard",
        LocalizationManager.Text("Dashboard.MainboardTemperature"),
        HardwareDeviceType.Mainboard));
    }

    // Picks the best temperature per device name, grouping case-insensitively, so each drive
    // contributes at most one entry.
    var driveTemperatures = readings
      .Where(reading => !reading.IsDashboardAlias && reading.Kind == SensorKind.Temperature && IsStorageReading(reading))
      .GroupBy(reading => reading.DeviceName, StringComparer.OrdinalIgnoreCase)
      .Select(group => SelectGeneralTemperature(group, _ => true, ["composite", "temperature", "drive", "ssd", "hdd", "nvme"]))
      .Where(reading => reading is not null)
      .Cast<SensorReading>()
      .OrderBy(reading => reading.DeviceName)
      .ToList();

    if (driveTemperatures.Count > 0)
    {
      dashboardReadings.AddRange(driveTemperatures);
    }
    else
    {
      dashboardReadings.Add(CreateUnavailableTemperatureReading(
        "sensor-drive-temp-unavailable",
        LocalizationManager.Text("Nav.Drives"),
        LocalizationManager.Text("Dashboard.DriveTemperature"),
        HardwareDeviceType.Storage));
    }

    DashboardTemperatureReadings.Clear();
    // DistinctBy removes the same sensor chosen twice. For example, a SuperIO reading named "CPU"
    // can match both the CPU fallback and the mainboard rule. The first occurrence is kept, and
    // the CPU entry is added first.
    foreach (var reading in dashboardReadings
      .DistinctBy(reading => reading.SensorId, StringComparer.OrdinalIgnoreCase)
      .OrderBy(GetDashboardTemperatureSortOrder)
      .ThenBy(reading => reading.DeviceName))
    {
      DashboardTemperatureReadings.Add(reading);
    }
  }

  private static void AddIfAvailable(ICollection<SensorReading> readings, SensorReading? reading)
  {
    if (reading is not null)
    {
      readings.Add(reading);
    }
  }

  /// <summary>
  /// Placeholder rows carry a NaN value, and the sort order still places them by hardware type. The
  /// "Mainboard" category sorts as 2 and "Storage" as 3.
  /// </summary>
  private static SensorReading CreateUnavailableTemperatureReading(
    string sensorId,
    string deviceName,
    string sensorName,
    HardwareDeviceType hardwareType)
  {
    return new SensorReading
    {
      SensorId = sensorId,
      SensorName = sensorName,
      DeviceId = sensorId,
      DeviceName = deviceName,
      Source = LocalizationManager.Text("Dashboard.SourceUnavailable"),
      HardwareCategory = hardwareType.ToString(),
      Kind = SensorKind.Temperature,
      Unit = "°C",
      Value = double.NaN,
      Timestamp = DateTime.Now
    };
  }

  /// <summary>
  /// Keeps only non-alias temperatures with a positive, non-NaN value that pass the predicate. It
  /// then takes the highest ScoreName, breaks ties by sensor name, and returns null when nothing
  /// qualifies.
  /// </summary>
  private static SensorReading? SelectGeneralTemperature(
    IEnumerable<SensorReading> readings,
    Func<SensorReading, bool> predicate,
    IReadOnlyList<string> priorityTerms)
  {
    return readings
      .Where(reading => !reading.IsDashboardAlias
        && reading.Kind == SensorKind.Temperature
        && !double.IsNaN(reading.Value)
        && reading.Value > 0
        && predicate(reading))
      .OrderByDescending(reading => ScoreName(reading.SensorName, priorityTerms))
      .ThenBy(reading => reading.SensorName)
      .FirstOrDefault();
  }

  /// <summary>
  /// The id match ignores case, and zero, negative or NaN values count as absent. Neither the alias
  /// flag nor the sensor kind is checked here.
  /// </summary>
  private static SensorReading? SelectValidReadingById(IEnumerable<SensorReading> readings, string sensorId)
  {
    return readings.FirstOrDefault(reading => reading.SensorId.Equals(sensorId, StringComparison.OrdinalIgnoreCase)
      && !double.IsNaN(reading.Value)
      && reading.Value > 0);
  }

  private static bool IsStorageReading(SensorReading reading)
  {
    // Device id, names and category are joined into one string, so a keyword matches in any of
    // these fields.
    var identity = $"{reading.DeviceId} {reading.DeviceName} {reading.SensorName} {reading.HardwareCategory}";
    // Besides the two category checks, a case-insensitive substring match on several name terms
    // counts; several of these terms are vendor names.
    return IsHardwareCategory(reading, "Storage")
      || IsHardwareCategory(reading, "HardDisk")
      || identity.Contains("disk", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("drive", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("SSD", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("HDD", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("NVMe", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Samsung", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Kingston", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Crucial", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Western Digital", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("WDC", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Seagate", StringComparison.OrdinalIgnoreCase);
  }

  private static bool IsHardwareCategory(SensorReading reading, string category)
  {
    // A substring test, so for example a category containing "Cpu" anywhere matches "Cpu".
    return reading.HardwareCategory.Contains(category, StringComparison.OrdinalIgnoreCase);
  }

  private static bool IsMainboardReading(SensorReading reading)
  {
    // An explicit board or SuperIO category wins before any exclusion. A SuperIO sensor named
    // after the CPU is therefore still treated as a mainboard reading.
    if (IsHardwareCategory(reading, "Motherboard")
      || IsHardwareCategory(reading, "Mainboard")
      || IsHardwareCategory(reading, "SuperIO"))
    {
      return true;
    }

    // Excludes storage, CPU-like and GPU readings before the loose name match below, because terms
    // such as "System" could otherwise match them.
    if (IsStorageReading(reading) || LooksLikeCpuTemperature(reading) || IsHardwareCategory(reading, "Gpu"))
    {
      return false;
    }

    var identity = $"{reading.DeviceName} {reading.SensorName} {reading.HardwareCategory} {reading.DeviceId}";
    return identity.Contains("Mainboard", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Motherboard", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("System", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Chipset", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("PCH", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("VRM", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("SYSTIN", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("TMPIN", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("AUXTIN", StringComparison.OrdinalIgnoreCase);
  }

  private static bool LooksLikeCpuTemperature(SensorReading reading)
  {
    var identity = $"{reading.DeviceName} {reading.SensorName} {reading.HardwareCategory}";
    return identity.Contains("CPU", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Processor", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Tctl", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Tdie", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("Package", StringComparison.OrdinalIgnoreCase)
      || identity.Contains("CCD", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Ranks CPU first (0), then GPU (1), mainboard (2) and storage (3), and places everything else
  /// last (9). Ties are ordered by device name by the caller.
  /// </summary>
  private static int GetDashboardTemperatureSortOrder(SensorReading reading)
  {
    if (reading.SensorId.Equals("sensor-cpu-temp", StringComparison.OrdinalIgnoreCase)
      || IsHardwareCategory(reading, "Cpu"))
    {
      return 0;
    }

    if (reading.SensorId.Equals("sensor-gpu-temp", StringComparison.OrdinalIgnoreCase)
      || IsHardwareCategory(reading, "Gpu"))
    {
      return 1;
    }

    if (IsMainboardReading(reading))
    {
      return 2;
    }

    return IsStorageReading(reading) ? 3 : 9;
  }

  /// <summary>
  /// Earlier terms score higher: with seven terms, a match on the first term scores 7 and on the
  /// last scores 1. For instance, "CPU Package" matches "package" and scores 7, while "Core #2"
  /// only matches "core" and scores 1. No match scores 0.
  /// </summary>
  private static int ScoreName(string name, IReadOnlyList<string> priorityTerms)
  {
    for (var index = 0; index < priorityTerms.Count; index++)
    {
      if (name.Contains(priorityTerms[index], StringComparison.OrdinalIgnoreCase))
      {
        return priorityTerms.Count - index;
      }
    }

    return 0;
  }

  /// <summary>
  /// Leaves the metric in its reset state when the sensor or metric id is missing. The sensor id
  /// match here is case-sensitive, unlike SelectValidReadingById.
  /// </summary>
  private void UpdateMetric(
    IReadOnlyList<SensorReading> readings,
    string sensorId,
    string metricId,
    Func<double, double> toProgress)
  {
    var reading = readings.FirstOrDefault(item => item.SensorId == sensorId);
    var metric = Metrics.FirstOrDefault(item => item.Id == metricId);

    if (reading is null || metric is null)
    {
      return;
    }

    // The raw reading value is stored, while Progress holds the converted bar value; only the
    // network metric converts, since all the others pass the value through unchanged.
    metric.Value = reading.Value;
    metric.Unit = reading.Unit;
    metric.Progress = toProgress(reading.Value);
    // The status comes from the reading's own thresholds; the load texts set later use fixed
    // cut-offs instead.
    metric.Status = DetermineStatus(reading);
    metric.UpdatedAt = reading.Timestamp;
    metric.IsAvailable = true;
  }

  private void UpdateAlertMetric()
  {
    var metric = Metrics.FirstOrDefault(item => item.Id == "active-alerts");
    if (metric is null)
    {
      return;
    }

    metric.Value = _alertService.ActiveAlerts.Count;
    metric.TextValue = string.Empty;
    // Each alert fills 20 percent of the bar. For example, 2 alerts give 40, and 5 or more give
    // 100.
    metric.Progress = Math.Clamp(_alertService.ActiveAlerts.Count * 20, 0, 100);
    // Any critical alert makes the metric Critical. Otherwise at least one alert makes it Warning,
    // and none makes it Normal.
    metric.Status = _alertService.ActiveAlerts.Any(alert => alert.Severity == AlertSeverity.Critical)
      ? MetricStatus.Critical
      : _alertService.ActiveAlerts.Count > 0 ? MetricStatus.Warning : MetricStatus.Normal;
    metric.IsAvailable = true;
  }

  /// <summary>
  /// Unavailable metrics add nothing, so their history keeps its last window.
  /// </summary>
  private static void AppendHistorySample(DashboardMetric metric)
  {
    if (!metric.IsAvailable)
    {
      return;
    }

    // The alert history uses 10 per alert, not the bar's 20. For example, 3 alerts give a sample
    // of 30.
    var sample = metric.Id == "active-alerts"
      ? Math.Clamp(metric.Value * 10, 0, 100)
      : metric.Progress;

    // The first available sample pre-fills 60 values so the chart is full immediately; adding the
    // live sample then gives exactly 61.
    if (metric.History.Count == 0)
    {
      SeedHistory(metric, sample);
    }

    metric.History.Add(sample);

    // Trims from the front, keeping a sliding window of the newest 61 samples.
    while (metric.History.Count > 61)
    {
      metric.History.RemoveAt(0);
    }
  }

  /// <summary>
  /// Produces 60 values around the current value by cycling a per-metric offset template scaled by
  /// a spread, clamped to 0–100. Metrics with no entry, such as the alert metric, get a flat line.
  /// </summary>
  private static void SeedHistory(DashboardMetric metric, double currentValue)
  {
    double[] template = metric.Id switch
    {
      "cpu-load" => [-2d, -1d, 0d, 3d, 2d, -1d, -2d, 1d, 5d, 0d, -1d, 2d, -3d, -4d, 0d, 4d, -1d, 3d],
      "ram-usage" => [-1d, 2d, 4d, -2d, 1d, 0d, 5d, -3d, 2d, 4d, -1d, -4d, 0d, 3d, -2d, 1d],
      "gpu-load" => [-3d, 2d, 5d, -1d, 0d, 4d, -2d, -3d, 1d, 3d, 2d, -4d, -5d, -1d, 1d, 0d],
      "drive-usage" => [-1d, 0d, 1d, 2d, -1d, 0d, 1d, -2d, 1d, 2d, 0d, -1d],
      "network-throughput" => [0d, 0d, 0.2d, 0d, -0.1d, 0d, 0.1d, 0d],
      _ => new[] { 0d }
    };

    var spread = metric.Id switch
    {
      "cpu-load" => 1.8d,
      "ram-usage" => 1.4d,
      "gpu-load" => 1.7d,
      "drive-usage" => 1.1d,
      _ => 1.0d
    };

    for (var index = 0; index < 60; index++)
    {
      // Wraps with modulo. For example, for ram-usage at 70, index 0 gives 70 + (-1 × 1.4) = 68.6,
      // and index 16 wraps back to the first offset.
      var offset = template[index % template.Length] * spread;
      metric.History.Add(Math.Clamp(currentValue + offset, 0, 100));
    }
  }

  /// <summary>
  /// Uses fixed cut-offs on the stored value. For cpu-load, 14.9 is very low, 15 is moderate and 65
  /// is high. RAM switches to high at 80.
  /// </summary>
  private static void UpdateMetricStatusText(DashboardMetric metric)
  {
    if (!metric.IsAvailable)
    {
      metric.StatusText = LocalizationManager.Text("Dashboard.StatusWaitingForReadings");
      return;
    }

    metric.StatusText = metric.Id switch
    {
      "cpu-load" => metric.Value switch
      {
        < 15 => LocalizationManager.Text("Dashboard.StatusVeryLow"),
        < 65 => LocalizationManager.Text("Dashboard.StatusModerateLoad"),
        _ => LocalizationManager.Text("Dashboard.StatusHighLoad")
      },
      "ram-usage" => metric.Value < 80
        ? LocalizationManager.Text("Dashboard.StatusModerateLoad")
        : LocalizationManager.Text("Dashboard.StatusHighLoad"),
      "gpu-load" => metric.Value switch
      {
        < 35 => LocalizationManager.Text("Dashboard.StatusLowLoad"),
        < 80 => LocalizationManager.Text("Dashboard.StatusModerateLoad"),
        _ => LocalizationManager.Text("Dashboard.StatusHighLoad")
      },
      "drive-usage" => LocalizationManager.Text("Dashboard.StatusNormalLoad"),
      "network-throughput" => LocalizationManager.Text("Dashboard.StatusStable"),
      "active-alerts" => metric.Value > 0
        ? LocalizationManager.Text("Dashboard.StatusWarning")
        : LocalizationManager.Text("Dashboard.StatusOk"),
      _ => LocalizationManager.Text("Dashboard.StatusOk")
    };
  }

  /// <summary>
  /// For lower-is-worse readings, crossing happens at or below a threshold. For example, a value of
  /// 10 with critical 5 and warning 15 gives Warning. Otherwise crossing happens at or above, so 92
  /// with warning 80 and critical 95 also gives Warning.
  /// </summary>
  private static MetricStatus DetermineStatus(SensorReading reading)
  {
    if (!reading.HasThresholds)
    {
      return MetricStatus.Normal;
    }

    if (reading.IsLowerValueWorse)
    {
      // The critical check runs before the warning check in both branches, so a value past both
      // limits reports Critical.
      if (reading.HasCriticalThreshold && reading.Value <= reading.CriticalThreshold)
      {
        return MetricStatus.Critical;
      }

      if (reading.HasWarningThreshold && reading.Value <= reading.WarningThreshold)
      {
        return MetricStatus.Warning;
      }

      // Reached when no threshold is present or none is crossed.
      return MetricStatus.Normal;
    }

    if (reading.HasCriticalThreshold && reading.Value >= reading.CriticalThreshold)
    {
      return MetricStatus.Critical;
    }

    if (reading.HasWarningThreshold && reading.Value >= reading.WarningThreshold)
    {
      return MetricStatus.Warning;
    }

    return MetricStatus.Normal;
  }
}
