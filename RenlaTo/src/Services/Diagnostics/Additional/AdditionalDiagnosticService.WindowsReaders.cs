/*
 * Gathers the additional diagnostic areas from Windows sources. Audio endpoints are measured
 * through the audio service, monitors are read through DisplayConfig and EnumDisplaySettings,
 * Plug-and-Play devices and battery data come from WMI, the power plan from powercfg, system
 * components from the registry and System32, and crash-related entries from the event logs. Each
 * Collect method builds one AreaFindings, fills its metrics, devices, log, warnings, errors and
 * recommendations, and reports progress percentages along the way. Many unreadable sources degrade
 * to "n. v." or set Incomplete, while cancellation surfaces as OperationCanceledException. The
 * P/Invoke structs at the end mirror the native layouts these readers fill.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using RenlaTo.Services.Diagnostics.Audio;
using RenlaTo.Services.Diagnostics.Common;

namespace RenlaTo.Services.Diagnostics.Additional;

/// <summary>
/// The Windows readers: Core Audio, DisplayConfig, WMI, event logs, registry and powercfg.
/// </summary>
public sealed partial class AdditionalDiagnosticService
{
    /// <summary>
    /// Checks every endpoint in the audio service snapshot. Inactive endpoints are reported with
    /// their device state; active ones are measured for a duration set by the mode (1 s quick, 4 s
    /// intensive, 2 s otherwise) and judged by mute, volume and peak. After the loop the three
    /// count metrics are inserted at the front, so they come before the per-endpoint rows.
    /// </summary>
    private AreaFindings CollectAudio(AdditionalTestMode mode, IProgress<AdditionalDiagnosticProgress>? progress, CancellationToken token)
    {
        // The snapshot's error message, if any, becomes the area notice, even when some devices
        // were still returned.
        var snapshot = _audioDiagnosticService.GetSnapshot();
        var findings = new AreaFindings { Notice = snapshot.ErrorMessage };
        var endpoints = snapshot.Devices;
        var duration = TimeSpan.FromSeconds(mode switch { AdditionalTestMode.Schnelltest => 1, AdditionalTestMode.Intensivtest => 4, _ => 2 });
        for (var index = 0; index < endpoints.Count; index++)
        {
            var endpoint = endpoints[index];
            // Starts from the snapshot's level text; only a successful measurement replaces it, so
            // inactive endpoints and failed openings keep that text in their metric.
            var levelText = endpoint.LevelText;
            // Checked once per endpoint, so cancellation takes effect between endpoints and,
            // through the token, inside MeasureEndpoint.
            token.ThrowIfCancellationRequested();
            // Progress runs from 5 toward 95 percent. With 4 endpoints the third one (index 2)
            // reports 5 + 90·2/4 = 50.
            Report(progress, 5 + 90d * index / endpoints.Count, endpoint.FlowText, $"{endpoint.Name} wird geprüft.");
            var problems = new List<string>();
            if (!endpoint.IsActive) problems.Add($"meldet den Status „{endpoint.DeviceStateText}“");
            else
            {
                // A non-positive sample rate means no mix format could be read; the endpoint is
                // still measured afterwards.
                if (endpoint.SampleRate <= 0) problems.Add("liefert kein lesbares Mixformat (Treiber prüfen)");
                // Any failure except cancellation becomes a problem text for this endpoint, so one
                // device that cannot be opened does not stop the loop.
                try
                {
                    var (peak, isMuted, volume) = _audioDiagnosticService.MeasureEndpoint(endpoint.Id, duration, token);
                    // Converts the linear peak to decibels: a peak of 0.5 gives 20·log10(0.5) ≈
                    // −6.0 dB. Peaks at or below 0.000001 (−120 dB) are shown as no signal instead
                    // of taking the logarithm of zero.
                    levelText = peak <= 0.000001 ? "kein Signal" : $"{20 * Math.Log10(peak):0.0} dB";
                    // The checks are exclusive and ordered. Mute wins over a volume below 5 %,
                    // which wins over a near-silent peak below 0.0005 (about −66 dB). A peak of
                    // 0.99 or more is flagged as clipping only for endpoints that are not
                    // playback.
                    if (isMuted) problems.Add("ist stummgeschaltet");
                    else if (volume < 0.05) problems.Add($"steht auf {volume:P0} Lautstärke");
                    else if (peak < 0.0005) problems.Add(endpoint.Flow == AudioDeviceFlow.Playback ? "gibt den Testton nicht messbar aus" : "liefert kein Eingangssignal (Mikrofon getrennt, stumm oder durch den Datenschutz blockiert)");
                    else if (endpoint.Flow != AudioDeviceFlow.Playback && peak >= 0.99) problems.Add("ist übersteuert");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The exception message is kept in the problem text so the cause shows up in
                    // the warning.
                    problems.Add($"konnte nicht geöffnet werden ({ex.Message})");
                }
            }

            // An endpoint with any problem is a warning; none of the audio checks produces an
            // error.
            var status = problems.Count == 0 ? DiagnosticResultStatus.Bestanden : DiagnosticResultStatus.Warnung;
            // Each problem becomes a sentence that starts with the device name, such as "<name>
            // ist stummgeschaltet."
            findings.Warnings.AddRange(problems.Select(problem => $"{endpoint.Name} {problem}."));
            // A log entry is written only for endpoints without problems; the others surface
            // through the warnings instead.
            if (problems.Count == 0) findings.Log.Add(Log(endpoint.FlowText, $"{endpoint.Name}: Signal gemessen ({levelText}).", status));
            // Every endpoint gets one metric row with flow, mix format, period and level, whatever
            // its status.
            findings.Metrics.Add(Metric(endpoint.Name, $"{endpoint.FlowText} | {endpoint.MixFormatText} | Periode {endpoint.LatencyText} | Pegel {levelText}", status));
        }

        // With no endpoints the area is incomplete. The missing default playback device is checked
        // only when endpoints exist, so an empty list does not add that warning too.
        if (endpoints.Count == 0) findings.Incomplete = true;
        else if (snapshot.DefaultPlaybackDevice is null) findings.Warnings.Add("Windows hat kein Standard-Wiedergabegerät festgelegt.");
        // A single recommendation covers all warnings, including the missing default device.
        if (findings.Warnings.Count > 0) findings.Recommendations.Add("Audiogerät in den Windows-Soundeinstellungen prüfen: Standardgerät, Stummschaltung, Pegel und Mikrofonzugriff.");
        // Inserted at indices 0 to 2 after the per-device rows, so the counts and default device
        // lead the list; every endpoint that is not playback counts as a recording device.
        findings.Metrics.Insert(0, Metric("Wiedergabegeräte", endpoints.Count(endpoint => endpoint.Flow == AudioDeviceFlow.Playback).ToString(CultureInfo.CurrentCulture)));
        findings.Metrics.Insert(1, Metric("Aufnahmegeräte", endpoints.Count(endpoint => endpoint.Flow != AudioDeviceFlow.Playback).ToString(CultureInfo.CurrentCulture)));
        findings.Metrics.Insert(2, Metric("Standardgerät", snapshot.DefaultPlaybackDevice?.Name ?? "n. v."));
        findings.Summary = $"{endpoints.Count} Audiogeräte mit Testton und Aufnahmepegel geprüft.";
        return findings;
    }

    /// <summary>
    /// Lists every active monitor as a device and fills the metrics from one reference monitor; a
    /// scan stops there. Otherwise it checks the tested monitors (the one whose GDI name matches
    /// the device's TechnicalId, or all monitors) for low colour depth and unused HDR. Outside the
    /// quick mode it also compares each current mode with the modes the display offers.
    /// </summary>
    private AreaFindings CollectDisplay(AdditionalTestMode mode, AdditionalDiagnosticDevice? device, IProgress<AdditionalDiagnosticProgress>? progress, bool isScan, CancellationToken token)
    {
        Report(progress, 10, "Monitore", "Windows DisplayConfig wird gelesen.");
        var monitors = ReadMonitors();
        var findings = new AreaFindings();
        // Matching is by GDI name, ignoring case. A null device or a name with no match leaves the
        // list empty, and then every monitor is tested.
        var selected = monitors.Where(monitor => device is not null && string.Equals(monitor.GdiName, device.TechnicalId, StringComparison.OrdinalIgnoreCase)).ToList();
        var tested = selected.Count > 0 ? selected : monitors;
        foreach (var monitor in monitors)
        {
            // Adaptive Sync is always n. v. here, matching the metric below; the HDR badge is
            // highlighted only while HDR is on.
            var badges = new[]
            {
                new AdditionalDiagnosticBadge { Title = "Auflösung", Detail = monitor.ResolutionText },
                new AdditionalDiagnosticBadge { Title = "Hz", Detail = monitor.RefreshText },
                new AdditionalDiagnosticBadge { Title = "Farbtiefe", Detail = monitor.ColorDepthText },
                new AdditionalDiagnosticBadge { Title = "HDR", Detail = monitor.HdrText, AccentBrush = monitor.HdrEnabled ? "#38E89E" : "#A8B9D8" },
                new AdditionalDiagnosticBadge { Title = "Adaptive Sync", Detail = "n. v.", AccentBrush = "#A8B9D8" },
                new AdditionalDiagnosticBadge { Title = "Farbraum", Detail = monitor.ColorSpaceText }
            };
            // Every monitor is listed as passed and active, whether or not later checks add
            // warnings for it.
            findings.Devices.Add(Device(monitor.Name, $"{monitor.GdiName} · {monitor.Connection}", $"{monitor.ResolutionText} @ {monitor.RefreshText}, {monitor.ColorDepthText}",
                DiagnosticResultStatus.Bestanden, "Aktiv", monitor.GdiName, MonitorIconPath, badges));
        }

        // The reference for the metrics is the primary monitor among those tested, otherwise the
        // first tested one; it is null only when no monitor was read.
        var reference = tested.FirstOrDefault(monitor => monitor.IsPrimary) ?? tested.FirstOrDefault();
        findings.Metrics.Add(Metric("Monitore", monitors.Count.ToString(CultureInfo.CurrentCulture)));
        findings.Metrics.Add(Metric("Auflösung", reference?.ResolutionText ?? "n. v."));
        findings.Metrics.Add(Metric("Bildwiederholrate", reference?.RefreshText ?? "n. v."));
        findings.Metrics.Add(Metric("Farbtiefe", reference?.ColorDepthText ?? "n. v."));
        findings.Metrics.Add(Metric("HDR-Status", reference?.HdrText ?? "n. v."));
        // Windows offers no public query for a monitor's variable refresh range.
        findings.Metrics.Add(Metric("Adaptive Sync", "n. v."));
        // Brightness is read only for an internal panel, because only built-in panels report it
        // through WMI.
        findings.Metrics.Add(Metric("Helligkeit", reference is { IsInternal: true } ? ReadPanelBrightness() : "n. v."));
        findings.Metrics.Add(Metric("Kontrast", "n. v."));
        findings.Metrics.Add(Metric("Farbraum", reference?.ColorSpaceText ?? "n. v."));
        findings.Metrics.Add(Metric("Gamma", "n. v."));
        findings.Metrics.Add(Metric("Pixelfehler", "Visuell per Pixeltest prüfen"));
        // Panel type follows the reference monitor's internal flag and connector, such as
        // "Externer Monitor (HDMI)".
        findings.Metrics.Add(Metric("Paneltyp", reference is null ? "n. v." : reference.IsInternal ? $"Integriertes Panel ({reference.Connection})" : $"Externer Monitor ({reference.Connection})"));
        // No active monitor makes the area incomplete, but a scan still returns the empty lists.
        if (monitors.Count == 0)
        {
            findings.Incomplete = true;
            findings.Notice = "Windows meldet keine aktiven Monitore.";
        }

        findings.Summary = $"{monitors.Count} Monitore erkannt.";
        // A scan returns after listing, so the warnings, recommendations and mode checks below run
        // only in a real test.
        if (isScan) return findings;

        for (var index = 0; index < tested.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var monitor = tested[index];
            // Progress runs from 20 toward 80 percent. With 2 tested monitors the second one
            // (index 1) reports 20 + 60·1/2 = 50.
            Report(progress, 20 + 60d * index / tested.Count, "Anzeigemodi", $"{monitor.Name} wird geprüft.");
            // Only positive depths below 8 warn; 0 means unknown and is skipped.
            if (monitor.BitsPerChannel is > 0 and < 8) findings.Warnings.Add($"{monitor.Name} läuft mit nur {monitor.BitsPerChannel} Bit pro Farbkanal.");
            // HdrSupported is nullable, so only an explicit true with HDR switched off leads to
            // the recommendation.
            if (monitor.HdrSupported == true && !monitor.HdrEnabled) findings.Recommendations.Add($"{monitor.Name} unterstützt HDR; es kann in den Windows-Anzeigeeinstellungen aktiviert werden.");
            // The quick mode skips mode enumeration but keeps the depth and HDR checks above.
            if (mode == AdditionalTestMode.Schnelltest) continue;

            // Reads every mode the display offers for this GDI name.
            var modes = ReadDisplayModes(monitor.GdiName);
            // The highest offered resolution is the mode with the largest pixel area, computed as
            // long.
            var native = modes.MaxBy(item => (long)item.Width * item.Height);
            // The highest refresh rate among the modes at the current resolution;
            // DefaultIfEmpty(0) stops Max from throwing when no mode matches.
            var maximumHz = modes.Where(item => item.Width == monitor.Width && item.Height == monitor.Height).Select(item => item.Hz).DefaultIfEmpty(0).Max();
            // For example, a current 1920 × 1080 (2,073,600 pixels) against an offered 2560 × 1440
            // (3,686,400 pixels) gives a warning.
            if ((long)native.Width * native.Height > (long)monitor.Width * monitor.Height)
                findings.Warnings.Add($"{monitor.Name} läuft mit {monitor.ResolutionText} statt der höchsten angebotenen Auflösung {native.Width} × {native.Height}.");
            // A margin of 1 Hz above the rounded current rate absorbs fractional rates: 59.94 Hz
            // rounds to 60, so an offered 60 Hz does not warn, while 144 Hz does.
            if (maximumHz > Math.Round(monitor.Hz) + 1)
                findings.Warnings.Add($"{monitor.Name} ist auf {monitor.RefreshText} eingestellt, unterstützt bei dieser Auflösung aber {maximumHz} Hz.");
            findings.Log.Add(Log("Anzeige", $"{monitor.Name}: {modes.Count} Anzeigemodi, höchste Auflösung {native.Width} × {native.Height}, bis {maximumHz} Hz.", DiagnosticResultStatus.Bestanden));
        }

        // Depends on the warning texts above: the recommendation appears only if a warning
        // contains "unterstützt bei" or "Auflösung", so rewording those warnings changes this
        // check.
        if (findings.Warnings.Any(warning => warning.Contains("unterstützt bei", StringComparison.Ordinal) || warning.Contains("Auflösung", StringComparison.Ordinal)))
            findings.Recommendations.Add("In den Windows-Anzeigeeinstellungen die native Auflösung und die höchste Bildwiederholrate wählen.");
        // Added in every non-scan run, because pixel errors, contrast and gamma cannot be measured
        // here.
        findings.Recommendations.Add("Pixelfehler, Farben, Helligkeit und Kontrast mit den Testbildern visuell prüfen.");
        // Placed at index 1, directly after the monitor count.
        findings.Metrics.Insert(1, Metric("Geprüfte Monitore", $"{tested.Count} / {monitors.Count}"));
        findings.Summary = $"{tested.Count} von {monitors.Count} Monitoren geprüft.";
        return findings;
    }

    /// <summary>
    /// One active display, combining its current mode with connector and advanced-colour data.
    /// HdrSupported is null when the colour query failed, and the HDR and colour-space texts then
    /// show n. v.
    /// </summary>
    private sealed record MonitorInfo(
        string GdiName, string Name, int Width, int Height, double Hz, int BitsPerChannel, bool IsPrimary,
        string Connection, bool IsInternal, bool? HdrSupported, bool HdrEnabled, bool WideColor)
    {
        public string ResolutionText => $"{Width} × {Height}";
        public string RefreshText => Hz > 0 ? $"{Hz:0.##} Hz" : "n. v.";
        public string ColorDepthText => BitsPerChannel > 0 ? $"{BitsPerChannel} Bit pro Kanal" : "n. v.";
        /// <summary>
        /// HDR being on is checked before support, so an active HDR reads "Aktiv" whatever the
        /// support flag says.
        /// </summary>
        public string HdrText => HdrSupported is null ? "n. v." : HdrEnabled ? "Aktiv" : HdrSupported == true ? "Unterstützt, nicht aktiv" : "Nicht unterstützt";
        public string ColorSpaceText => HdrSupported is null ? "n. v." : HdrEnabled ? "BT.2020 (HDR)" : WideColor ? "Wide Color" : "SDR";
    }

    /// <summary>
    /// Active display paths from QueryDisplayConfig (GDI name, monitor name, connector, exact
    /// refresh rate, advanced colour) joined with the current mode from EnumDisplaySettings.
    /// </summary>
    private static List<MonitorInfo> ReadMonitors()
    {
        var monitors = new List<MonitorInfo>();
        // A non-zero Win32 result gives an empty list. The buffer sizes are asked for first
        // because QueryDisplayConfig fills arrays that the caller has sized.
        if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var pathCount, out var modeCount) != 0) return monitors;
        var paths = new DisplayConfigPathInfo[pathCount];
        var modes = new DisplayConfigModeInfo[modeCount];
        // QueryDisplayConfig can return lower counts through its ref arguments, so only the first
        // pathCount entries are used below.
        if (QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) return monitors;

        foreach (var path in paths.Take((int)pathCount))
        {
            // Header type 1 asks for the source's GDI device name. If the query fails, the path is
            // dropped, and a GDI name already seen is skipped, so each source appears only once.
            var source = new DisplayConfigSourceDeviceName { Header = Header(1, Marshal.SizeOf<DisplayConfigSourceDeviceName>(), path.SourceInfo.AdapterId, path.SourceInfo.Id) };
            if (DisplayConfigGetDeviceInfo(ref source) != 0 || monitors.Any(monitor => monitor.GdiName == source.ViewGdiDeviceName)) continue;
            // Type 2 asks for the target's friendly name and type 9 for advanced colour; if either
            // fails, only defaults are used.
            var target = new DisplayConfigTargetDeviceName { Header = Header(2, Marshal.SizeOf<DisplayConfigTargetDeviceName>(), path.TargetInfo.AdapterId, path.TargetInfo.Id) };
            var hasTarget = DisplayConfigGetDeviceInfo(ref target) == 0;
            var color = new DisplayConfigAdvancedColorInfo { Header = Header(9, Marshal.SizeOf<DisplayConfigAdvancedColorInfo>(), path.TargetInfo.AdapterId, path.TargetInfo.Id) };
            var hasColor = DisplayConfigGetDeviceInfo(ref color) == 0;
            var devMode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
            // A path whose current mode cannot be read is dropped, because the resolution and
            // position come from that mode.
            if (!EnumDisplaySettings(source.ViewGdiDeviceName, EnumCurrentSettings, ref devMode)) continue;

            var technology = path.TargetInfo.OutputTechnology;
            // These output technology codes count as internal panels; ConnectionName maps them to
            // LVDS, eDP, UDI and Intern.
            var isInternal = technology is 6 or 11 or 13 or 0x80000000;
            var refresh = path.TargetInfo.RefreshRate;
            // The exact rational rate is preferred: 59940/1000 gives 59.94 Hz. A zero denominator
            // falls back to the whole-number DisplayFrequency.
            var hz = refresh.Denominator > 0 ? (double)refresh.Numerator / refresh.Denominator : devMode.DisplayFrequency;
            // The monitor at desktop position (0, 0) is taken as the primary one.
            var isPrimary = devMode.PositionX == 0 && devMode.PositionY == 0;
            var friendly = hasTarget && !string.IsNullOrWhiteSpace(target.MonitorFriendlyDeviceName)
                ? target.MonitorFriendlyDeviceName
                : isInternal ? "Integriertes Display" : "Monitor";
            // Bits per channel come from the advanced-colour info when that is positive. Otherwise
            // they are derived from the total bit depth: 24 or more counts as 8, and lower values
            // are split over three channels, so 16 gives 5.
            var bitsPerChannel = hasColor && color.BitsPerColorChannel > 0 ? (int)color.BitsPerColorChannel : devMode.BitsPerPel >= 24 ? 8 : devMode.BitsPerPel / 3;
            // The display name gets a 1-based position and a primary marker. The colour flags come
            // from Value bits 1, 2 and 4, and HdrSupported stays null when the colour query
            // failed.
            monitors.Add(new MonitorInfo(
                source.ViewGdiDeviceName,
                $"{monitors.Count + 1}. {friendly}{(isPrimary ? " (Primär)" : string.Empty)}",
                devMode.PelsWidth, devMode.PelsHeight, hz, bitsPerChannel, isPrimary,
                ConnectionName(technology), isInternal,
                hasColor ? (color.Value & 1) != 0 : null, hasColor && (color.Value & 2) != 0, hasColor && (color.Value & 4) != 0));
        }

        return monitors;
    }

    private static List<(int Width, int Height, int Hz)> ReadDisplayModes(string gdiName)
    {
        var modes = new List<(int, int, int)>();
        var devMode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        // Mode numbers are read from 0 upward until EnumDisplaySettings returns false. One DevMode
        // is reused and only three fields are copied, so modes that differ only in other fields
        // show up as equal tuples.
        for (var index = 0; EnumDisplaySettings(gdiName, index, ref devMode); index++)
        {
            modes.Add((devMode.PelsWidth, devMode.PelsHeight, devMode.DisplayFrequency));
        }

        return modes;
    }

    /// <summary>
    /// Maps DisplayConfig output technology codes to connector names; any code not listed gets a
    /// generic label.
    /// </summary>
    private static string ConnectionName(uint technology) => technology switch
    {
        0 => "VGA",
        4 => "DVI",
        5 => "HDMI",
        6 => "LVDS",
        10 => "DisplayPort",
        11 => "eDP",
        13 => "UDI",
        15 => "Miracast",
        16 => "Indirekt",
        17 => "Virtuell",
        0x80000000 => "Intern",
        _ => "Sonstiger Anschluss"
    };

    /// <summary>
    /// Built-in panels report their backlight level through WMI; external monitors do not.
    /// </summary>
    private static string ReadPanelBrightness()
    {
        try
        {
            // Queries the backlight level in root\WMI; any failure, including a panel without this
            // class, falls through to n. v.
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness");
            foreach (var item in searcher.Get())
            {
                // Only the first returned instance is used, and it is disposed as the method
                // returns.
                using (item) return $"{Convert.ToInt32(item["CurrentBrightness"], CultureInfo.InvariantCulture)} %";
            }
        }
        catch (Exception)
        {
            // Not offered by this panel or driver.
        }

        return "n. v.";
    }

    /// <summary>
    /// ErrorCode holds the Plug-and-Play ConfigManagerErrorCode, where 0 means no problem.
    /// </summary>
    private sealed record PnpDevice(string Name, string DeviceId, string Category, string Manufacturer, int ErrorCode);

    /// <summary>
    /// Reads the device list on a background task, then lists the devices sorted by category and
    /// name. Error code 0 passes, 22 (disabled) is not fully assessable, and any other code warns;
    /// only those other codes count as faulty.
    /// </summary>
    private async Task<AreaFindings> CollectUsbAsync(IProgress<AdditionalDiagnosticProgress>? progress, CancellationToken token)
    {
        Report(progress, 10, "Geräte", "Geräteliste wird gelesen.");
        // The token only stops the task from starting; once ReadPnpDevices runs, it is not
        // cancelled.
        var devices = await Task.Run(ReadPnpDevices, token).ConfigureAwait(false);
        var findings = new AreaFindings();
        foreach (var item in devices.OrderBy(item => item.Category).ThenBy(item => item.Name))
        {
            var (status, statusText) = item.ErrorCode switch
            {
                0 => (DiagnosticResultStatus.Bestanden, "OK"),
                22 => (DiagnosticResultStatus.NichtVollstaendigBewertbar, "Deaktiviert"),
                _ => (DiagnosticResultStatus.Warnung, $"Code {item.ErrorCode}")
            };
            // Manufacturer is added to the subtitle only when present, and the device id also
            // serves as the detail text.
            findings.Devices.Add(Device(item.Name, string.IsNullOrWhiteSpace(item.Manufacturer) ? item.Category : $"{item.Category} · {item.Manufacturer}", item.DeviceId, status, statusText, item.DeviceId));
            if (status == DiagnosticResultStatus.Warnung) findings.Warnings.Add($"{item.Name}: Gerätefehler (Code {item.ErrorCode}).");
            if (item.ErrorCode == 22) findings.Log.Add(Log(item.Category, $"{item.Name} ist im Geräte-Manager deaktiviert.", DiagnosticResultStatus.NichtVollstaendigBewertbar));
        }

        // These five categories always appear as metrics, even with a count of 0. Faulty devices
        // from other classes show only in the device list and the fault count.
        foreach (var category in new[] { "USB-Controller", "USB-Hub", "USB-Gerät", "Eingabegerät", "Bluetooth" })
            findings.Metrics.Add(Metric(category, devices.Count(item => item.Category == category).ToString(CultureInfo.CurrentCulture)));
        // Disabled devices (22) are excluded from the fault count, matching their separate status
        // above.
        var faulty = devices.Count(item => item.ErrorCode is not 0 and not 22);
        findings.Metrics.Add(Metric("Geräte mit Fehlern", faulty.ToString(CultureInfo.CurrentCulture), faulty > 0 ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden));
        if (faulty > 0) findings.Recommendations.Add("Treiber der betroffenen Geräte im Geräte-Manager aktualisieren oder neu installieren.");
        // An empty list marks the area incomplete; the summary is still written with zero counts.
        if (devices.Count == 0)
        {
            findings.Incomplete = true;
            findings.Notice = "Windows hat keine USB- oder Peripheriegeräte gemeldet.";
        }

        findings.Summary = $"{devices.Count} Geräte erkannt, {faulty} mit Fehlercode.";
        return findings;
    }

    /// <summary>
    /// USB controllers, hubs and devices, input devices, Bluetooth, and every other device with a
    /// Plug-and-Play error (Code 45, not connected, is no fault).
    /// </summary>
    private static List<PnpDevice> ReadPnpDevices()
    {
        var devices = new List<PnpDevice>();
        using var searcher = new ManagementObjectSearcher("SELECT Name, DeviceID, PNPClass, Manufacturer, ConfigManagerErrorCode FROM Win32_PnPEntity");
        foreach (var item in searcher.Get())
        {
            using (item)
            {
                var name = item["Name"] as string ?? "Unbekanntes Gerät";
                var id = item["DeviceID"] as string ?? string.Empty;
                var pnpClass = item["PNPClass"] as string ?? string.Empty;
                // A missing error code counts as 0.
                var errorCode = Convert.ToInt32(item["ConfigManagerErrorCode"] ?? 0, CultureInfo.InvariantCulture);
                // Category rules are tried in order, and the first match wins: Bluetooth by class
                // or a BTH id prefix, then keyboard, mouse and HID classes, then USB controllers
                // (name with Controller or Host), hubs, and any other USB id. Devices outside
                // these groups are kept only with an error code other than 0 and 45, under their
                // PnP class.
                var category = pnpClass == "Bluetooth" || id.StartsWith("BTH", StringComparison.OrdinalIgnoreCase) ? "Bluetooth"
                    : pnpClass is "Keyboard" or "Mouse" or "HIDClass" ? "Eingabegerät"
                    : pnpClass == "USB" && (name.Contains("Controller", StringComparison.OrdinalIgnoreCase) || name.Contains("Host", StringComparison.OrdinalIgnoreCase)) ? "USB-Controller"
                    : pnpClass == "USB" && name.Contains("Hub", StringComparison.OrdinalIgnoreCase) ? "USB-Hub"
                    : id.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? "USB-Gerät"
                    : errorCode is not 0 and not 45 ? string.IsNullOrWhiteSpace(pnpClass) ? "Sonstiges Gerät" : pnpClass
                    : null;
                // Code 45 is dropped even for devices already given a category, so unplugged USB
                // or Bluetooth devices are not listed.
                if (category is not null && errorCode != 45) devices.Add(new PnpDevice(name, id, category, item["Manufacturer"] as string ?? string.Empty, errorCode));
            }
        }

        return devices;
    }

    /// <summary>
    /// Combines power-source status, battery wear, the active power plan and Kernel-Power 41 events
    /// over the mode's day window. The battery section runs only when the power status reports a
    /// system battery.
    /// </summary>
    private async Task<AreaFindings> CollectEnergyAsync(AdditionalTestMode mode, IProgress<AdditionalDiagnosticProgress>? progress, CancellationToken token)
    {
        var days = EventDays(mode);
        var findings = new AreaFindings();
        Report(progress, 10, "Stromversorgung", "Energiezustand wird gelesen.");
        var power = new SystemPowerStatus();
        var hasPower = GetSystemPowerStatus(ref power);
        // AcLineStatus 0 means offline and 1 online; any other value, such as 255 for unknown, is
        // shown as "Unbekannt".
        var onBattery = hasPower && power.AcLineStatus == 0;
        // BatteryFlag bit 128 means no system battery, and 255 means the status is unknown; either
        // one skips the battery section.
        var hasBattery = hasPower && (power.BatteryFlag & 128) == 0 && power.BatteryFlag != 255;
        findings.Metrics.Add(Metric("Stromversorgung", !hasPower ? "n. v." : onBattery ? "Akkubetrieb" : power.AcLineStatus == 1 ? "Netzbetrieb" : "Unbekannt"));
        findings.Metrics.Add(Metric("Energiesparmodus", hasPower && (power.SystemStatusFlag & 1) != 0 ? "Aktiv" : "Aus"));
        findings.Devices.Add(Device("Stromversorgung", hasBattery ? "Akku vorhanden" : "Kein Akku", onBattery ? "Akkubetrieb" : "Netzbetrieb", DiagnosticResultStatus.Bestanden, onBattery ? "Akku" : "Netz"));

        if (hasBattery)
        {
            Report(progress, 25, "Akku", "Akkudaten werden gelesen.");
            var (design, full) = await Task.Run(ReadBatteryCapacity, token).ConfigureAwait(false);
            // Wear is the lost share of the design capacity: 50,000 design and 40,000 full give
            // 100 − 80 = 20 %. It is clamped at 0 when full exceeds design, and it is NaN when
            // either value could not be read.
            var wear = design > 0 && full > 0 ? Math.Max(0, 100 - 100d * full / design) : double.NaN;
            // BatteryLifePercent is 255 when unknown, so any value above 100 shows n. v.
            var charge = power.BatteryLifePercent <= 100 ? $"{power.BatteryLifePercent} %" : "n. v.";
            // The battery device warns at 30 % wear or more, or at 10 % charge or less while
            // running on battery.
            var batteryStatus = wear >= 30 || (onBattery && power.BatteryLifePercent <= 10) ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden;
            findings.Metrics.Add(Metric("Akkustand", charge, onBattery && power.BatteryLifePercent <= 10 ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden));
            findings.Metrics.Add(Metric("Akkukapazität", full > 0 ? $"{full:N0} von {design:N0} mWh" : "n. v."));
            findings.Metrics.Add(Metric("Akkuverschleiß", double.IsNaN(wear) ? "n. v." : $"{wear:0} %", double.IsNaN(wear) ? null : wear >= 30 ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden));
            findings.Devices.Add(Device("Akku", charge, double.IsNaN(wear) ? "Verschleiß n. v." : $"Verschleiß {wear:0} %", batteryStatus, charge));
            if (wear >= 30)
            {
                // Reports the remaining share, so a wear of 35 gives 65 %.
                findings.Warnings.Add($"Der Akku hat nur noch {100 - wear:0} % seiner Nennkapazität.");
                findings.Recommendations.Add("Einen Akkutausch einplanen, wenn die Laufzeit nicht mehr ausreicht.");
            }

            if (onBattery && power.BatteryLifePercent <= 10) findings.Warnings.Add($"Der Akkustand ist mit {power.BatteryLifePercent} % sehr niedrig.");
        }

        Report(progress, 45, "Energieplan", "Aktiver Energieplan wird gelesen.");
        var plan = await ReadActivePowerPlanAsync(token).ConfigureAwait(false);
        findings.Metrics.Add(Metric("Energieplan", plan));
        findings.Devices.Add(Device("Energieplan", "powercfg", plan, DiagnosticResultStatus.Bestanden, "Aktiv"));
        // The plan name is matched against German and English substrings, so a power-saver plan
        // leads to the recommendation in either language.
        if (plan.Contains("Energiespar", StringComparison.OrdinalIgnoreCase) || plan.Contains("saver", StringComparison.OrdinalIgnoreCase))
            findings.Recommendations.Add("Für volle Leistung den Energieplan „Ausbalanciert“ oder „Höchstleistung“ wählen.");

        Report(progress, 65, "Stabilität", $"Kernel-Power-Ereignisse der letzten {days} Tage werden gelesen.");
        // Counts Kernel-Power event 41 entries in the System log within the window, keeping the
        // newest three.
        var (count, latest) = await Task.Run(() => QueryEvents("System", "Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41", days, 3), token).ConfigureAwait(false);
        // Three or more events are critical and one or two a warning. −1 means the log could not
        // be read: the area is then incomplete, and latest[0] holds the error text.
        var stability = count < 0 ? DiagnosticResultStatus.NichtVollstaendigBewertbar : count >= 3 ? DiagnosticResultStatus.Kritisch : count > 0 ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden;
        findings.Incomplete = count < 0;
        findings.Metrics.Add(Metric($"Unerwartete Abschaltungen ({days} Tage)", count < 0 ? "n. v." : count.ToString(CultureInfo.CurrentCulture), count < 0 ? null : stability));
        // When count is −1, latest[0] is the read error that QueryEvents returns, so indexing it
        // is valid.
        findings.Devices.Add(Device("Stabilität", "Kernel-Power 41", count < 0 ? latest[0].Message : latest.Count > 0 ? $"Zuletzt {latest[0].Time:dd.MM.yyyy HH:mm}" : "Keine unerwarteten Abschaltungen", stability, count < 0 ? "n. v." : $"{count} Ereignisse"));
        findings.Log.AddRange(latest.Select(item => new DiagnosticLogEntry { Timestamp = item.Time, Category = "Kernel-Power 41", Message = item.Message, Status = stability }));
        // The message is built in every case but added only when the status is critical or a
        // warning.
        var message = $"{count} unerwartete Abschaltungen oder Neustarts (Kernel-Power 41) in den letzten {days} Tagen.";
        if (stability == DiagnosticResultStatus.Kritisch) findings.Errors.Add(message);
        else if (stability == DiagnosticResultStatus.Warnung) findings.Warnings.Add(message);
        if (count > 0) findings.Recommendations.Add("Netzteil, Stromversorgung, Temperaturen und Übertaktung prüfen.");
        findings.Summary = $"Stromversorgung, Energieplan und Stabilitätsereignisse der letzten {days} Tage geprüft.";
        return findings;
    }

    /// <summary>
    /// Event window in days: 7 for the quick mode, 90 for the intensive mode and 30 otherwise. The
    /// error center uses the same window.
    /// </summary>
    private static int EventDays(AdditionalTestMode mode) => mode switch
    {
        AdditionalTestMode.Schnelltest => 7,
        AdditionalTestMode.Intensivtest => 90,
        _ => 30
    };

    /// <summary>
    /// Reads design and full-charge capacity from two separate root\WMI classes. Each value is 0
    /// when its query fails or returns nothing, and the caller treats 0 as unknown.
    /// </summary>
    private static (double Design, double Full) ReadBatteryCapacity()
    {
        static double Read(string query, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(@"root\WMI", query);
                foreach (var item in searcher.Get())
                {
                    using (item) return Convert.ToDouble(item[property], CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                // Not reported by this battery driver.
            }

            return 0;
        }

        return (Read("SELECT DesignedCapacity FROM BatteryStaticData", "DesignedCapacity"), Read("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", "FullChargedCapacity"));
    }

    /// <summary>
    /// powercfg prints the scheme GUID followed by its name in parentheses.
    /// </summary>
    private static async Task<string> ReadActivePowerPlanAsync(CancellationToken token)
    {
        try
        {
            // Registering the code-pages provider makes OEM code pages available to
            // Encoding.GetEncoding, so the console output of powercfg can be decoded with the
            // current culture's OEM page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var (_, output) = await RunProcessAsync("powercfg.exe", "/getactivescheme", Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage), token).ConfigureAwait(false);
            // Takes the text between the first '(' and the last ')', so a plan name that contains
            // parentheses stays whole; output without them gives n. v.
            var start = output.IndexOf('(');
            var end = output.LastIndexOf(')');
            return start >= 0 && end > start ? output[(start + 1)..end].Trim() : "n. v.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "n. v.";
        }
    }

    /// <summary>
    /// Reads the Windows version from the registry, checks System32 for DirectX, the .NET Framework
    /// release key, the installed .NET runtimes and the Visual C++ 2015–2022 runtime keys. It
    /// always ends with a recommendation to run SFC and DISM.
    /// </summary>
    private AreaFindings CollectIntegrity(IProgress<AdditionalDiagnosticProgress>? progress)
    {
        var findings = new AreaFindings();
        Report(progress, 20, "Betriebssystem", "Windows-Version wird gelesen.");
        using var currentVersion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // CurrentBuild is stored as a registry string; the build number of the running system is
        // the fallback.
        var build = currentVersion?.GetValue("CurrentBuild") as string ?? Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture);
        var productName = currentVersion?.GetValue("ProductName") as string ?? "Windows";
        // Windows 11 still names itself "Windows 10" in ProductName; the build tells them apart.
        if (int.TryParse(build, out var buildNumber) && buildNumber >= 22000) productName = productName.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
        var version = currentVersion?.GetValue("DisplayVersion") as string ?? currentVersion?.GetValue("ReleaseId") as string ?? string.Empty;
        // UBR is appended as the revision: build 22631 with UBR 3447 gives 22631.3447, and a
        // missing UBR gives .0.
        var buildText = $"{build}.{currentVersion?.GetValue("UBR") ?? 0}";
        var architecture = RuntimeInformation.OSArchitecture.ToString();
        findings.Devices.Add(Device(productName, $"Version {version} · {architecture}", $"Build {buildText}", DiagnosticResultStatus.Bestanden, "OK"));
        findings.Metrics.Add(Metric("Betriebssystem", $"{productName} {version}".Trim()));
        findings.Metrics.Add(Metric("Build", buildText));

        Report(progress, 40, "DirectX", "DirectX-Laufzeit wird geprüft.");
        var d3d12 = Path.Combine(Environment.SystemDirectory, "d3d12.dll");
        // d3d12.dll is checked first and reported with its file version; if only d3d11.dll exists,
        // the result is DirectX 11.
        var directX = File.Exists(d3d12) ? $"DirectX 12 ({FileVersionInfo.GetVersionInfo(d3d12).FileVersion})"
            : File.Exists(Path.Combine(Environment.SystemDirectory, "d3d11.dll")) ? "DirectX 11" : "n. v.";
        // The status, device and warning below all compare against the "n. v." text, so it must
        // stay equal to the fallback string above.
        findings.Metrics.Add(Metric("DirectX", directX, directX == "n. v." ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden));
        findings.Devices.Add(Device("DirectX", "System32", directX, directX == "n. v." ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden, directX == "n. v." ? "Fehlt" : "OK"));
        if (directX == "n. v.") findings.Warnings.Add("Die DirectX-Laufzeit (d3d11/d3d12) wurde nicht gefunden.");

        Report(progress, 60, ".NET und Runtimes", ".NET Framework, .NET und Visual C++ werden geprüft.");
        using var framework = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
        var release = framework?.GetValue("Release") is int value ? value : 0;
        // Maps the Release value by lower bounds, so 528372 gives 4.8 and 533320 or more gives
        // 4.8.1. Anything below 528040 warns, including a missing key, which gives 0.
        var frameworkText = release >= 533320 ? "4.8.1" : release >= 528040 ? "4.8" : release >= 461808 ? "4.7.2" : release > 0 ? "älter als 4.7.2" : "nicht installiert";
        var frameworkStatus = release >= 528040 ? DiagnosticResultStatus.Bestanden : DiagnosticResultStatus.Warnung;
        findings.Metrics.Add(Metric(".NET Framework", frameworkText, frameworkStatus));
        if (frameworkStatus == DiagnosticResultStatus.Warnung) findings.Warnings.Add($".NET Framework {frameworkText}: Version 4.8 oder neuer wird empfohlen.");
        // Runtime versions are the names of the subfolders under Program Files\dotnet\shared; a
        // folder that does not exist is left out.
        var dotnetRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared");
        var runtimes = new[] { "Microsoft.NETCore.App", "Microsoft.WindowsDesktop.App" }
            .Where(name => Directory.Exists(Path.Combine(dotnetRoot, name)))
            .Select(name => $"{name} {string.Join(", ", Directory.GetDirectories(Path.Combine(dotnetRoot, name)).Select(Path.GetFileName))}")
            .ToList();
        findings.Metrics.Add(Metric(".NET Runtime", RuntimeInformation.FrameworkDescription));
        findings.Devices.Add(Device(".NET", $".NET Framework {frameworkText}", runtimes.Count > 0 ? string.Join(" | ", runtimes) : RuntimeInformation.FrameworkDescription, frameworkStatus, frameworkStatus == DiagnosticResultStatus.Bestanden ? "OK" : "Prüfen"));
        // Both runtime keys are checked, and on a 32-bit system a missing x64 runtime counts as
        // passed.
        foreach (var (label, key) in new[] { ("x64", @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"), ("x86", @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86") })
        {
            using var runtime = Registry.LocalMachine.OpenSubKey(key);
            // Installed must be a DWORD equal to 1; a missing version string falls back to
            // "installiert".
            var installed = runtime?.GetValue("Installed") is int flag && flag == 1;
            var text = installed ? runtime?.GetValue("Version") as string ?? "installiert" : "nicht installiert";
            var status = installed || (label == "x64" && !Environment.Is64BitOperatingSystem) ? DiagnosticResultStatus.Bestanden : DiagnosticResultStatus.Warnung;
            findings.Metrics.Add(Metric($"Visual C++ 2015–2022 {label}", text, status));
            if (status == DiagnosticResultStatus.Warnung) findings.Warnings.Add($"Die Visual C++ Laufzeit 2015–2022 ({label}) ist nicht installiert; viele Programme und Spiele benötigen sie.");
        }

        findings.Recommendations.Add("Für eine Prüfung der Systemdateien SFC und DISM ausführen.");
        findings.Summary = $"{productName} {version} (Build {buildText}) geprüft.";
        return findings;
    }

    // Event categories of the error center: name, log, XPath condition inside System[...], and the
    // status a hit gives.
    private static readonly (string Name, string LogName, string Filter, DiagnosticResultStatus Severity, string Recommendation)[] ErrorCenterCategories =
    [
        ("Bluescreens", "System", "Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001", DiagnosticResultStatus.Kritisch, "Minidumps auswerten, Treiber aktualisieren und den Arbeitsspeicher testen."),
        ("WHEA-Hardwarefehler", "System", "Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2)", DiagnosticResultStatus.Kritisch, "CPU, RAM und PCIe-Geräte prüfen und Übertaktung zurücknehmen."),
        ("WHEA-korrigierte Fehler", "System", "Provider[@Name='Microsoft-Windows-WHEA-Logger'] and Level=3", DiagnosticResultStatus.Warnung, "Korrigierte Hardwarefehler beobachten; bei Häufung Übertaktung und Spannungen prüfen."),
        ("Treiberabstürze", "System", "((Provider[@Name='Display'] and EventID=4101) or (Provider[@Name='Service Control Manager'] and EventID=7026) or (Provider[@Name='Microsoft-Windows-Kernel-PnP'] and EventID=219))", DiagnosticResultStatus.Warnung, "Grafik-, Chipsatz- und Gerätetreiber aktualisieren."),
        ("Datenträgerwarnungen", "System", "((Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)) or ((Provider[@Name='Ntfs'] or Provider[@Name='Microsoft-Windows-Ntfs']) and EventID=55))", DiagnosticResultStatus.Warnung, "Laufwerke mit der Laufwerksdiagnose prüfen und Daten sichern.")
    ];

    /// <summary>
    /// Runs one event-log query per category and turns the hits into metrics, devices, log entries
    /// and, depending on the category's severity, errors or warnings with its recommendation. A log
    /// that cannot be read marks the area incomplete without stopping the other categories.
    /// Afterwards it counts the minidumps written in the same window.
    /// </summary>
    private AreaFindings CollectErrorCenter(AdditionalTestMode mode, IProgress<AdditionalDiagnosticProgress>? progress, CancellationToken token)
    {
        var days = EventDays(mode);
        var findings = new AreaFindings();
        var total = 0;
        for (var index = 0; index < ErrorCenterCategories.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            var (name, logName, filter, severity, recommendation) = ErrorCenterCategories[index];
            // Progress runs from 5 toward 85 percent. With five categories the fourth (index 3)
            // reports 5 + 80·3/5 = 53.
            Report(progress, 5 + 80d * index / ErrorCenterCategories.Length, name, $"Ereignisprotokoll {logName} wird ausgewertet.");
            var (count, latest) = QueryEvents(logName, filter, days, 3);
            if (count < 0)
            {
                findings.Incomplete = true;
                findings.Metrics.Add(Metric(name, "n. v."));
                // When count is −1, latest[0] holds the reason the log could not be read.
                findings.Log.Add(Log(name, latest[0].Message, DiagnosticResultStatus.NichtVollstaendigBewertbar));
                continue;
            }

            total += count;
            // A category with no hits passes, whatever its configured severity.
            var status = count > 0 ? severity : DiagnosticResultStatus.Bestanden;
            findings.Devices.Add(Device(name, $"Ereignisprotokoll {logName}", latest.Count > 0 ? $"Zuletzt {latest[0].Time:dd.MM.yyyy HH:mm}: {latest[0].Message}" : "Keine Ereignisse im Zeitraum.", status, $"{count} Ereignisse"));
            findings.Metrics.Add(Metric(name, count.ToString(CultureInfo.CurrentCulture), status));
            findings.Log.AddRange(latest.Select(item => new DiagnosticLogEntry { Timestamp = item.Time, Category = name, Message = item.Message, Status = status }));
            // Errors, warnings and recommendations are added only for categories with hits.
            if (count == 0) continue;
            var message = $"{name}: {count} Ereignisse in den letzten {days} Tagen.";
            if (severity == DiagnosticResultStatus.Kritisch) findings.Errors.Add(message);
            else if (severity == DiagnosticResultStatus.Warnung) findings.Warnings.Add(message);
            findings.Recommendations.Add(recommendation);
        }

        Report(progress, 90, "Minidumps", "Absturzabbilder werden gezählt.");
        var dumpFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
        try
        {
            // Only dumps written within the window count, and a missing folder gives 0.
            var dumps = Directory.Exists(dumpFolder) ? Directory.GetFiles(dumpFolder, "*.dmp").Count(file => File.GetLastWriteTime(file) >= DateTime.Now.AddDays(-days)) : 0;
            findings.Metrics.Add(Metric("Minidumps", dumps.ToString(CultureInfo.CurrentCulture), dumps > 0 ? DiagnosticResultStatus.Warnung : DiagnosticResultStatus.Bestanden));
            if (dumps > 0) findings.Warnings.Add($"{dumps} Absturzabbilder (Minidumps) in den letzten {days} Tagen.");
        }
        catch (UnauthorizedAccessException)
        {
            findings.Metrics.Add(Metric("Minidumps", "Nur mit Administratorrechten lesbar"));
        }

        // The time window is inserted as the first metric.
        findings.Metrics.Insert(0, Metric("Zeitraum", $"{days} Tage"));
        findings.Summary = $"{total} relevante Ereignisse der letzten {days} Tage ausgewertet.";
        return findings;
    }

    /// <summary>
    /// Counts matching events newest first (at most 5000) and keeps the text of the newest few. A
    /// log that cannot be read gives the count -1 and the reason as its only text.
    /// </summary>
    private static (int Count, List<(DateTime Time, string Message)> Latest) QueryEvents(string logName, string filter, int days, int keep)
    {
        var latest = new List<(DateTime, string)>();
        var count = 0;
        try
        {
            // The XPath keeps only events from the last days through timediff in milliseconds. 30
            // days give 2,592,000,000, which is beyond int, hence the long literal.
            // ReverseDirection reads the newest events first, so the entries kept are the most
            // recent.
            var query = new EventLogQuery(logName, PathType.LogName, $"*[System[{filter} and TimeCreated[timediff(@SystemTime) <= {days * 86_400_000L}]]]") { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            // Reading stops after 5000 records, so larger counts are reported as 5000.
            for (var record = reader.ReadEvent(); record is not null && count < 5000; record = reader.ReadEvent())
            {
                using (record)
                {
                    count++;
                    // After the first keep records only the count grows, and no description is
                    // formatted.
                    if (latest.Count >= keep) continue;
                    string? text = null;
                    try
                    {
                        text = record.FormatDescription();
                    }
                    catch (EventLogException)
                    {
                        // The provider's message file is missing; the id stands in.
                    }

                    // Only the first line of the description is kept; an empty or failed
                    // description falls back to the provider name and event id.
                    text = string.IsNullOrWhiteSpace(text) ? $"{record.ProviderName}, Ereignis {record.Id}" : text.Split('\n')[0].Trim();
                    // Texts longer than 240 characters are cut and end with an ellipsis; a missing
                    // timestamp becomes the current time.
                    latest.Add((record.TimeCreated ?? DateTime.Now, text.Length > 240 ? text[..240] + "…" : text));
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while querying or reading returns −1 with exactly one message, which the
            // callers read at index 0. Records counted before the failure are discarded.
            return (-1, [(DateTime.Now, $"Ereignisprotokoll {logName} nicht lesbar: {ex.Message}")]);
        }

        return (count, latest);
    }

    /// <summary>
    /// Win32 flag that asks QueryDisplayConfig and GetDisplayConfigBufferSizes for active paths
    /// only.
    /// </summary>
    private const uint QdcOnlyActivePaths = 2;
    /// <summary>
    /// Passed as the mode number, −1 makes EnumDisplaySettings return the current mode instead of
    /// an indexed one.
    /// </summary>
    private const int EnumCurrentSettings = -1;

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] DisplayConfigPathInfo[] paths, ref uint modeCount, [Out] DisplayConfigModeInfo[] modes, IntPtr topologyId);

    /// <summary>
    /// One overload per request struct, so each call marshals the exact layout named in its header.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigSourceDeviceName request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetDeviceName request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigAdvancedColorInfo request);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref DevMode devMode);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(ref SystemPowerStatus status);

    /// <summary>
    /// Builds a DisplayConfig request header; Size must equal the size of the whole request struct,
    /// which is why callers pass Marshal.SizeOf of that struct.
    /// </summary>
    private static DisplayConfigDeviceInfoHeader Header(uint type, int size, Luid adapterId, uint id) =>
        new() { Type = type, Size = (uint)size, AdapterId = adapterId, Id = id };

    /// <summary>
    /// Adapter identifier split into a low and a high part, as used by DisplayConfig.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>
    /// A refresh rate as a fraction, such as 60000/1001; ReadMonitors treats a zero denominator as
    /// no exact rate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigRational
    {
        public uint Numerator;
        public uint Denominator;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathSourceInfo
    {
        public Luid AdapterId;
        public uint Id;
        public uint ModeInfoIdx;
        public uint StatusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathTargetInfo
    {
        public Luid AdapterId;
        public uint Id;
        public uint ModeInfoIdx;
        /// <summary>
        /// Connector code that ReadMonitors uses both for the internal-panel check and for
        /// ConnectionName.
        /// </summary>
        public uint OutputTechnology;
        public uint Rotation;
        public uint Scaling;
        public DisplayConfigRational RefreshRate;
        public uint ScanLineOrdering;
        public int TargetAvailable;
        public uint StatusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathInfo
    {
        public DisplayConfigPathSourceInfo SourceInfo;
        public DisplayConfigPathTargetInfo TargetInfo;
        public uint Flags;
    }

    /// <summary>
    /// Only the size matters here (64 bytes): the 48-byte mode union is never read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigModeInfo
    {
        public uint InfoType;
        public uint Id;
        public Luid AdapterId;
        public ulong Union0, Union1, Union2, Union3, Union4, Union5;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigDeviceInfoHeader
    {
        public uint Type;
        public uint Size;
        public Luid AdapterId;
        public uint Id;
    }

    /// <summary>
    /// ByValTStr with 32 UTF-16 characters matches the fixed-size buffer of the native name field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayConfigSourceDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ViewGdiDeviceName;
    }

    /// <summary>
    /// The target answer: flags, connector, EDID ids, then fixed buffers of 64 and 128 characters
    /// for the friendly name and the device path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayConfigTargetDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string MonitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string MonitorDevicePath;
    }

    /// <summary>
    /// Value bits: 1 = advanced colour (HDR) supported, 2 = enabled, 4 = wide colour enforced.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigAdvancedColorInfo
    {
        public DisplayConfigDeviceInfoHeader Header;
        public uint Value;
        public uint ColorEncoding;
        public uint BitsPerColorChannel;
    }

    /// <summary>
    /// Display layout of the Unicode DEVMODE; callers set Size before each call. Only PositionX,
    /// PositionY, BitsPerPel, PelsWidth, PelsHeight and DisplayFrequency are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public short SpecVersion;
        public short DriverVersion;
        public short Size;
        public short DriverExtra;
        public int Fields;
        public int PositionX;
        public int PositionY;
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TtOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;
        public short LogPixels;
        public int BitsPerPel;
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int IcmMethod;
        public int IcmIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }

    /// <summary>
    /// Power status as returned by GetSystemPowerStatus; bit 1 of SystemStatusFlag is shown as the
    /// power-saving mode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }
}
