/*
 * Enumerates the Windows Core Audio render and capture endpoints through NAudio and turns each one
 * into an observable AudioDeviceInfo row with display text and a detail list. GetSnapshot walks
 * the active and disabled endpoints and merges cached per-endpoint facts with the live peak and
 * session state. It then orders the rows by flow and wraps them, with the two default devices, in
 * an AudioDiagnosticSnapshot; any exception becomes a snapshot that carries only an error message.
 * MeasureEndpoint works apart from the cache: it opens its own enumerator and a short playback or
 * capture stream, and samples the meter while audio flows.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RenlaTo.Helpers;
using RenlaTo.Services.Diagnostics.Network;

namespace RenlaTo.Services.Diagnostics.Audio;

public sealed class AudioDeviceInfo : ObservableObject
{
  /// <summary>
  /// The PeakValue setter keeps _peakValue in 0..1; _levelDb starts at -60, the floor of the dB
  /// range that UpdateLevel uses.
  /// </summary>
  private double _peakValue;
  private double _levelDb = -60;

  /// <summary>
  /// Defaults to a fresh GUID in "N" format, so a row built without an endpoint ID still has a
  /// unique one; ReadDevice always sets the endpoint ID.
  /// </summary>
  public string Id { get; init; } = Guid.NewGuid().ToString("N");
  public string Name { get; init; } = "Audiogerät";
  public string Manufacturer { get; init; } = "n. v.";
  public AudioDeviceFlow Flow { get; init; }
  public bool IsDefault { get; init; }
  public bool IsActive { get; init; } = true;
  public int ChannelCount { get; init; }
  public int SampleRate { get; init; }
  public int BitsPerSample { get; init; }
  /// <summary>
  /// NaN marks an unknown period, and LatencyText tests for NaN rather than for zero.
  /// </summary>
  public double LatencyMs { get; init; } = double.NaN;
  public string DeviceStateText { get; init; } = "Aktiv";
  /// <summary>
  /// -1 means no form factor was read; HasFormFactor accepts only values of 0 or more.
  /// </summary>
  public int FormFactor { get; init; } = -1;
  public bool IsEndpointInUse { get; init; }
  public bool HasFormFactor => FormFactor >= 0;
  public ObservableCollection<AudioDetailValue> Details { get; } = new();
  public string FlowText => Flow == AudioDeviceFlow.Playback ? "Wiedergabegerät" : "Aufnahmegerät";
  public string RowSubtitle => IsDefault ? $"{FlowText} + Standardgerät" : FlowText;
  public string HealthText => IsActive ? "OK" : "Warnung";

  public string StatusText => IsActive ? "OK" : DeviceStateText;
  public string AccentBrush => IsActive ? "#25E0A5" : "#FFBD45";
  public string IconAccentBrush => Flow == AudioDeviceFlow.Playback ? "#17D8FF" : "#25E0A5";
  public string IconBackgroundBrush => Flow == AudioDeviceFlow.Playback ? "#142759" : "#0A372E";
  public string IconPathData => Flow == AudioDeviceFlow.Playback
    ? "M7,13 L12,13 L18,8 L18,24 L12,19 L7,19 Z M22,12 C24,14 24,18 22,20"
    : "M16,7 C18,7 19,8 19,10 L19,16 C19,18 18,19 16,19 C14,19 13,18 13,16 L13,10 C13,8 14,7 16,7 Z M10,15 C10,20 13,23 16,23 C19,23 22,20 22,15 M16,23 L16,27 M12,27 L20,27";

  /// <summary>
  /// Example: 48000 shows as "48.0 kHz", with the decimal separator of the current culture; zero or
  /// negative values show "n. v.".
  /// </summary>
  public string SampleRateText => SampleRate <= 0 ? "n. v." : $"{SampleRate / 1000.0:0.0} kHz";
  public string ChannelText => ChannelCount <= 0 ? "n. v." : ChannelCount.ToString(CultureInfo.CurrentCulture);
  public string BitsPerSampleText => BitsPerSample <= 0 ? "n. v." : $"{BitsPerSample} Bit";
  public string LatencyText => !double.IsNaN(LatencyMs) ? $"{LatencyMs:0.0} ms" : "n. v.";
  public string MixFormatText
  {
    get
    {
      var parts = new List<string>();
      if (SampleRate > 0) parts.Add(SampleRateText);
      // The "e" suffix is appended only for counts other than 1.
      if (ChannelCount > 0) parts.Add($"{ChannelCount} Kanal{(ChannelCount == 1 ? string.Empty : "e")}");
      if (BitsPerSample > 0) parts.Add(BitsPerSampleText);
      // Example: 48000 Hz, 2 channels and 32 bits give "48.0 kHz | 2 Kanale | 32 Bit"; with no
      // field known the result is "n. v.".
      return parts.Count == 0 ? "n. v." : string.Join(" | ", parts);
    }
  }

  public double PeakValue
  {
    get => _peakValue;
    private set
    {
      // The value is clamped to 0..1 before the comparison, so out-of-range readings are stored as
      // 0 or 1, and LevelText is notified only when the stored value actually changed.
      if (SetProperty(ref _peakValue, Math.Clamp(value, 0, 1)))
        OnPropertyChanged(nameof(LevelText));
    }
  }

  public double LevelDb
  {
    get => _levelDb;
    private set
    {
      // LevelText depends on LevelDb and PeakValue, so its change is raised whenever either of
      // them actually changed.
      if (SetProperty(ref _levelDb, value))
        OnPropertyChanged(nameof(LevelText));
    }
  }

  /// <summary>
  /// Peaks at or below 1e-6 count as silence and show "-- dB" rather than the -60 floor.
  /// </summary>
  public string LevelText => PeakValue <= 0.000001d ? "-- dB" : $"{LevelDb:0.0} dB";

  public void UpdateLevel(double peakValue)
  {
    PeakValue = peakValue;
    // Uses the already clamped PeakValue, so this line must follow the assignment above. Example:
    // a peak of 0.5 gives about -6.0 dB, and 0.0005 gives about -66, which is clamped to -60. A
    // peak of 0 skips Log10, which would return negative infinity.
    LevelDb = PeakValue <= 0.000001d ? -60 : Math.Clamp(20 * Math.Log10(PeakValue), -60, 0);
  }

  /// <summary>
  /// Copies only the changing parts of another row, its level and detail list; identity, format and
  /// state stay as they were set at init.
  /// </summary>
  public void UpdateFrom(AudioDeviceInfo source)
  {
    UpdateLevel(source.PeakValue);
    Details.Clear();
    // The detail items are added by reference, shared with the source row.
    foreach (var item in source.Details) Details.Add(item);
  }

  /// <summary>
  /// Rebuilds the list from the current property values. The "Pegel" entry stores LevelText as text
  /// at this moment, so a later UpdateLevel leaves it unchanged until this method runs again.
  /// </summary>
  public void PopulateDetails()
  {
    Details.Clear();
    Details.Add(new AudioDetailValue("Name", Name));
    Details.Add(new AudioDetailValue("Typ", FlowText));
    Details.Add(new AudioDetailValue("Standardgerät", IsDefault ? "Ja" : "Nein", IsDefault ? "#25E0A5" : "#A8B9D8"));
    Details.Add(new AudioDetailValue("Status", StatusText, AccentBrush));
    Details.Add(new AudioDetailValue("Hersteller", Manufacturer));
    Details.Add(new AudioDetailValue("Aktiver Endpunkt", IsEndpointInUse ? "Ja" : "Nein", IsEndpointInUse ? "#25E0A5" : "#A8B9D8"));
    Details.Add(new AudioDetailValue("Pegel", LevelText, "#17D8FF"));
    Details.Add(new AudioDetailValue("Abtastrate", SampleRateText, "#17D8FF"));
    Details.Add(new AudioDetailValue("Kanäle", ChannelText, "#17D8FF"));
    Details.Add(new AudioDetailValue("Bit-Tiefe", BitsPerSampleText, "#17D8FF"));
    Details.Add(new AudioDetailValue("Mixformat", MixFormatText));
    Details.Add(new AudioDetailValue("Formfaktor", HasFormFactor ? FormFactor.ToString(CultureInfo.CurrentCulture) : "n. v."));
    Details.Add(new AudioDetailValue("Geräteperiode", LatencyText, "#17D8FF"));
    Details.Add(new AudioDetailValue("Geräte-ID", Id));
  }
}

/// <summary>
/// Immutable label/value pair for the detail list; a null, empty or whitespace value is replaced
/// with "n. v.".
/// </summary>
public sealed class AudioDetailValue
{
  public AudioDetailValue(string name, string value, string accentBrush = "#A8B9D8")
  {
    Name = name;
    Value = string.IsNullOrWhiteSpace(value) ? "n. v." : value;
    AccentBrush = accentBrush;
  }

  public string Name { get; }
  public string Value { get; }
  public string AccentBrush { get; }
}

public sealed class AudioDiagnosticSnapshot
{
  /// <summary>
  /// Defaults to an empty array, so error snapshots can still be enumerated without null checks.
  /// </summary>
  public IReadOnlyList<AudioDeviceInfo> Devices { get; init; } = Array.Empty<AudioDeviceInfo>();
  public AudioDeviceInfo? DefaultPlaybackDevice { get; init; }
  public AudioDeviceInfo? DefaultRecordingDevice { get; init; }
  public DateTime CapturedAt { get; init; } = DateTime.Now;
  /// <summary>
  /// Empty means success; GetSnapshot fills it when reading fails and when no endpoint is found.
  /// </summary>
  public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>
/// Reads the Windows Core Audio endpoints through NAudio. GetSnapshot runs on the UI thread every
/// 350 ms, so the enumerator and each endpoint's fixed data (format, period, form factor) are
/// cached; only level, state and session activity are read on every call.
/// </summary>
public sealed class AudioDiagnosticService
{
  /// <summary>
  /// Caches the facts of each endpoint by its ID, compared case-insensitively; entries are only
  /// added or replaced.
  /// </summary>
  private readonly Dictionary<string, EndpointFacts> _facts = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Created on the first GetSnapshot call and reused afterwards; while it is null,
  /// DefaultEndpointId returns null.
  /// </summary>
  private MMDeviceEnumerator? _enumerator;

  public AudioDiagnosticSnapshot GetSnapshot()
  {
    try
    {
      _enumerator ??= new MMDeviceEnumerator();
      // Either ID is null when Windows has no Multimedia default for that flow, and then no row of
      // that flow is marked as default.
      var defaultPlaybackId = DefaultEndpointId(DataFlow.Render);
      var defaultRecordingId = DefaultEndpointId(DataFlow.Capture);
      var devices = new List<AudioDeviceInfo>();
      // The state mask leaves out unplugged and not-present endpoints.
      foreach (var endpoint in _enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active | DeviceState.Disabled))
      {
        // ReadDevice copies everything it needs into plain values, so each COM endpoint is
        // released as soon as its row exists.
        using (endpoint)
        {
          devices.Add(ReadDevice(endpoint, defaultPlaybackId, defaultRecordingId));
        }
      }

      // Playback first, then recording; each group keeps the Windows order, so the IDs the view
      // model compares stay in a stable sequence.
      devices = devices.OrderBy(device => device.Flow).ToList();
      // The defaults are picked from the built rows, so a default endpoint outside the state mask
      // yields null here.
      return new AudioDiagnosticSnapshot
      {
        Devices = devices,
        DefaultPlaybackDevice = devices.FirstOrDefault(device => device.Flow == AudioDeviceFlow.Playback && device.IsDefault),
        DefaultRecordingDevice = devices.FirstOrDefault(device => device.Flow == AudioDeviceFlow.Recording && device.IsDefault),
        CapturedAt = DateTime.Now,
        ErrorMessage = devices.Count == 0 ? "Windows meldet keine aktiven Audioendpunkte." : string.Empty
      };
    }
    catch (Exception ex)
    {
      // Any failure, including failure to create the enumerator, yields an empty device list with
      // this message; an enumerator that was already created stays cached for the next call.
      return new AudioDiagnosticSnapshot { CapturedAt = DateTime.Now, ErrorMessage = "Audioendpunkte konnten nicht gelesen werden: " + ex.Message };
    }
  }

  /// <summary>
  /// Opens a stream on the endpoint for the given time and returns the highest master peak seen:
  /// playback endpoints get a quiet 440 Hz tone, recording endpoints a capture stream (without an
  /// open stream a capture meter stays at 0). Also reports whether the endpoint is muted and its
  /// volume (0..1).
  /// </summary>
  public (double Peak, bool IsMuted, double Volume) MeasureEndpoint(string deviceId, TimeSpan duration, CancellationToken token)
  {
    // Uses its own enumerator and endpoint, both disposed on return, and leaves the cached
    // _enumerator untouched.
    using var enumerator = new MMDeviceEnumerator();
    using var endpoint = enumerator.GetDevice(deviceId);
    var volume = endpoint.AudioEndpointVolume;
    IDisposable stream;
    if (endpoint.DataFlow == DataFlow.Render)
    {
      var output = new WasapiPlayerBuilder().WithDevice(endpoint).WithSharedMode().Build();
      WaveFormat format;
      // A temporary audio client supplies the shared-mode mix format, so the tone's sample rate
      // and channel count match what the engine expects.
      using (var client = endpoint.CreateAudioClient()) format = client.MixFormat;
      // Take(duration) ends the tone after the measurement window, and a gain of 0.15 keeps it
      // quiet.
      output.Init(new SignalGenerator(format.SampleRate, format.Channels) { Frequency = 440, Gain = 0.15 }.Take(duration).ToWaveProvider());
      output.Play();
      stream = output;
    }
    else
    {
      // Captured data is not needed; the endpoint meter measures it once the stream runs.
      var capture = new WasapiRecorderBuilder().WithDevice(endpoint).WithSharedMode().Build();
      capture.StartRecording();
      stream = capture;
    }

    double peak = 0;
    try
    {
      // Polls the meter every 40 ms until the wall-clock deadline; a 2 s window gives about 50
      // readings. Cancellation throws OperationCanceledException out of the method after the
      // finally block runs.
      var end = DateTime.UtcNow + duration;
      while (DateTime.UtcNow < end)
      {
        token.ThrowIfCancellationRequested();
        peak = Math.Max(peak, endpoint.AudioMeterInformation.MasterPeakValue);
        Thread.Sleep(40);
      }
    }
    finally
    {
      // Disposing in finally stops the tone or the capture even when the loop is cancelled or the
      // meter throws.
      stream.Dispose();
    }

    // Mute and volume are read after the stream is closed; the volume is the 0..1 scalar, not a dB
    // value.
    return (peak, volume.Mute, volume.MasterVolumeLevelScalar);
  }

  private string? DefaultEndpointId(DataFlow flow)
  {
    // Only the Multimedia role is taken as the default.
    if (_enumerator is null || !_enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)) return null;
    using var endpoint = _enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    return endpoint.ID;
  }

  private AudioDeviceInfo ReadDevice(MMDevice endpoint, string? defaultPlaybackId, string? defaultRecordingId)
  {
    var id = endpoint.ID;
    var isActive = endpoint.State == DeviceState.Active;
    // Facts are read again when the endpoint is new or has switched between active and disabled,
    // because format data is read only for active endpoints.
    if (!_facts.TryGetValue(id, out var facts) || facts.IsActive != isActive)
    {
      facts = ReadFacts(endpoint, isActive);
      _facts[id] = facts;
    }

    var flow = endpoint.DataFlow == DataFlow.Render ? AudioDeviceFlow.Playback : AudioDeviceFlow.Recording;
    var device = new AudioDeviceInfo
    {
      Id = id,
      Name = facts.Name,
      Manufacturer = facts.Manufacturer,
      Flow = flow,
      IsDefault = string.Equals(id, flow == AudioDeviceFlow.Playback ? defaultPlaybackId : defaultRecordingId, StringComparison.OrdinalIgnoreCase),
      IsActive = isActive,
      // Only active and disabled endpoints are enumerated.
      DeviceStateText = isActive ? "Aktiv" : "Deaktiviert",
      ChannelCount = facts.ChannelCount,
      SampleRate = facts.SampleRate,
      BitsPerSample = facts.BitsPerSample,
      LatencyMs = facts.LatencyMs,
      FormFactor = facts.FormFactor,
      IsEndpointInUse = isActive && IsInUse(endpoint)
    };
    // Disabled endpoints get a level of 0 without querying the meter.
    device.UpdateLevel(isActive ? ReadPeak(endpoint) : 0);
    // The details are built last, so they include the level set just above.
    device.PopulateDetails();
    return device;
  }

  private static EndpointFacts ReadFacts(MMDevice endpoint, bool isActive)
  {
    // The name comes from the endpoint's friendly name and the manufacturer from its device's
    // friendly name; the fields below are filled afterwards.
    var facts = new EndpointFacts { IsActive = isActive, Name = endpoint.FriendlyName, Manufacturer = endpoint.DeviceFriendlyName };
    try
    {
      // The form factor is read for disabled endpoints as well.
      if (endpoint.Properties.Contains(PropertyKeys.PKEY_AudioEndpoint_FormFactor))
        facts.FormFactor = Convert.ToInt32(endpoint.Properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value, CultureInfo.InvariantCulture);
    }
    catch (Exception)
    {
      // The form factor stays unknown.
    }

    // Disabled endpoints keep zero format values and a NaN period, which display as "n. v.".
    if (!isActive) return facts;
    try
    {
      using var client = endpoint.CreateAudioClient();
      var format = client.MixFormat;
      facts.SampleRate = format.SampleRate;
      facts.ChannelCount = format.Channels;
      facts.BitsPerSample = format.BitsPerSample;
      // The period comes in 100-ns units.
      facts.LatencyMs = client.DefaultDevicePeriod / 10_000d;
    }
    catch (Exception)
    {
      // Format and period stay "n. v." when the engine refuses the client.
    }

    return facts;
  }

  /// <summary>
  /// Meter errors read as 0, which LevelText shows as "-- dB".
  /// </summary>
  private static double ReadPeak(MMDevice endpoint)
  {
    try
    {
      return endpoint.AudioMeterInformation.MasterPeakValue;
    }
    catch (Exception)
    {
      return 0;
    }
  }

  /// <summary>
  /// Returns true at the first active session; inactive or expired sessions do not count.
  /// </summary>
  private static bool IsInUse(MMDevice endpoint)
  {
    try
    {
      var sessions = endpoint.AudioSessionManager.Sessions;
      for (var index = 0; index < sessions.Count; index++)
      {
        if (sessions[index].State == AudioSessionState.AudioSessionStateActive) return true;
      }
    }
    catch (Exception)
    {
      // No session data: the endpoint counts as unused.
    }

    return false;
  }

  /// <summary>
  /// Holds what ReadFacts gathers for one endpoint; IsActive records the state it was read in, so
  /// ReadDevice can tell when to refresh the entry.
  /// </summary>
  private sealed class EndpointFacts
  {
    public bool IsActive { get; init; }
    public string Name { get; init; } = "Audiogerät";
    public string Manufacturer { get; init; } = "n. v.";
    public int FormFactor { get; set; } = -1;
    public int SampleRate { get; set; }
    public int ChannelCount { get; set; }
    public int BitsPerSample { get; set; }
    public double LatencyMs { get; set; } = double.NaN;
  }
}
