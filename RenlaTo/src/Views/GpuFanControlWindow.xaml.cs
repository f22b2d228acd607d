/*
 * Shows GPU fans as spinning images and lets the user send a fixed fan percentage to the card
 * through GpuFanControlService, never below a minimum safe value. A one-second sensor timer calls
 * RefreshFanInfoAsync, which reads fan and temperature data, recomputes the minimum and updates
 * the labels and fan list. A 16 ms animation timer turns each fan by its measured RPM. The
 * window's flags hold the manual-mode state: what the user asked for, what was last sent and
 * whether the minimum overrides it. Each sensor refresh re-checks that state and re-sends a raised
 * value when the minimum changes. Closing stops both timers, asks the service to restore automatic
 * control and then disposes it.
 */
using RenlaTo.Helpers;
using RenlaTo.Services.Diagnostics.Gpu;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RenlaTo.Views
{
    public partial class GpuFanControlWindow : Window
    {
        private readonly GpuFanControlService _fanControlService = new();
        private readonly DispatcherTimer _animationTimer;
        private readonly DispatcherTimer _sensorTimer;
        /// <summary>
        /// Time of the previous animation frame, used to turn each fan by the real time elapsed
        /// rather than by a fixed step.
        /// </summary>
        private DateTime _lastFrame = DateTime.Now;
        private bool _isLoaded;
        private bool _canControlFans;
        /// <summary>
        /// Set while a write to the card is pending, so a click and a sensor-driven safety write
        /// cannot run at the same time.
        /// </summary>
        private bool _isApplying;
        /// <summary>
        /// Last percentage the card accepted, or -1 when none has been sent since automatic mode.
        /// </summary>
        private int _lastHardwarePercent = -1;
        private int _minimumSafePercent;
        /// <summary>
        /// Percentage the user last confirmed, or -1 when there is no manual request; a value of 0
        /// or more lets the safety check raise it.
        /// </summary>
        private int _userRequestedPercent = -1;
        /// <summary>
        /// True when the value sent to the card is higher than the user's value because of the
        /// minimum.
        /// </summary>
        private bool _safetyOverrideActive;
        private bool _manualModeActive;

        public ObservableCollection<GpuFanVisual> FanVisuals { get; } = new();

        public GpuFanControlWindow()
        {
            InitializeComponent();
            // The window is its own binding source, so the XAML can bind to FanVisuals.
            DataContext = this;

            // About 60 frames per second for the fan rotation.
            _animationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _animationTimer.Tick += OnAnimationTick;

            _sensorTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.0)
            };
            _sensorTimer.Tick += OnSensorTick;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _isLoaded = true;

            // Both controls stay off until the first refresh sets _canControlFans and enables them
            // if writing is possible.
            ApplyFanButton.IsEnabled = false;
            FanSlider.IsEnabled = false;
            _animationTimer.Start();
            _sensorTimer.Start();
            await RefreshFanInfoAsync().ConfigureAwait(true);
        }

        private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The timers stop first so that no tick reads from the service while it is being
            // restored and disposed.
            _animationTimer.Stop();
            _sensorTimer.Stop();

            try
            {
                await _fanControlService.RestoreAutomaticAsync().ConfigureAwait(true);
            }
            catch
            {
            }
            finally
            {
                _fanControlService.Dispose();
            }
        }

        private async void OnSensorTick(object? sender, EventArgs e)
        {
            await RefreshFanInfoAsync().ConfigureAwait(true);
        }

        private void OnAnimationTick(object? sender, EventArgs e)
        {
            var now = DateTime.Now;
            // The 1 ms floor keeps each step positive even if the clock reports no time or goes
            // backward between ticks.
            var elapsedSeconds = Math.Max(0.001, (now - _lastFrame).TotalSeconds);
            _lastFrame = now;

            foreach (var fan in FanVisuals)
            {
                // Example: 1200 RPM is 20 turns per second, which is 7200 degrees per second, so a
                // 16 ms frame adds 115.2 degrees; values above 6000 RPM are capped.
                var rpm = Math.Clamp(fan.SpinRpm, 0, 6000);
                var degreesPerSecond = (rpm / 60.0) * 360.0;
                // The modulo keeps Angle within 0 to 360 degrees.
                fan.Angle = (fan.Angle + degreesPerSecond * elapsedSeconds) % 360.0;
            }
        }

        private void OnFanSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var percent = (int)Math.Round(e.NewValue);
            FanPercentText.Text = percent.ToString(CultureInfo.CurrentCulture) + " %";

            // Before the window has loaded, only the percentage label is updated and no status
            // text is written.
            if (!_isLoaded)
                return;

            if (!_canControlFans)
            {
                ControlModeText.Text = "Nicht verifiziert";
                OperationStatusText.Text =
                    "Direkte GPU-Lüftersteuerung ist nicht verifiziert verfügbar. Es wird kein Hardwarewert gesendet.";
                return;
            }

            // Moving the slider sends nothing; it only describes what the confirm button will do
            // and warns when the value is below the minimum.
            ControlModeText.Text = _manualModeActive ? BuildControlModeText() : "Vorgabe bereit";
            OperationStatusText.Text = percent < _minimumSafePercent
                ? $"Die gewählte Vorgabe liegt unter der aktuellen Sicherheitsgrenze von {_minimumSafePercent} %. Bestätigen setzt mindestens diesen sicheren Wert."
                : "Vorgabe vorbereitet. Mit Bestätigen wird sie an die Grafikkarte gesendet.";
        }

        private async void ApplyFanSpeed_Click(object sender, RoutedEventArgs e)
        {
            if (_isApplying)
                return;

            var requestedPercent = (int)Math.Round(FanSlider.Value);
            _userRequestedPercent = requestedPercent;
            // Example: the user asks for 30 % while the minimum is 45 %, so 45 % is sent and the
            // override flag is set.
            var safePercent = Math.Max(requestedPercent, _minimumSafePercent);
            _safetyOverrideActive = safePercent != requestedPercent;

            if (!_canControlFans)
            {
                OperationStatusText.Text = "Direkte Lüftersteuerung ist nicht verifiziert verfügbar. Es wurde keine Hardwarevorgabe gesendet.";
                return;
            }

            _isApplying = true;
            ApplyFanButton.IsEnabled = false;

            try
            {
                var success = await _fanControlService.SetFanPercentAsync(safePercent).ConfigureAwait(true);
                if (!success)
                {
                    // A write the driver rejects turns manual control off for this window until a
                    // later refresh reports control as possible again.
                    _canControlFans = false;
                    FanSlider.IsEnabled = false;
                    ApplyFanButton.IsEnabled = false;
                    _manualModeActive = false;
                    ControlModeText.Text = "Treiber blockiert";
                    OperationStatusText.Text = "Der Treiber hat den Lüfterwert nicht übernommen. Manuelle Steuerung wurde deaktiviert.";
                    await RefreshFanInfoAsync().ConfigureAwait(true);
                    return;
                }

                // Recording the value sent lets the safety check skip writing the same value again
                // on every sensor tick.
                _lastHardwarePercent = safePercent;
                _manualModeActive = true;
                ControlModeText.Text = BuildControlModeText();
                OperationStatusText.Text = BuildManualApplyText(requestedPercent, safePercent);
                await RefreshFanInfoAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                OperationStatusText.Text = "Lüftervorgabe konnte nicht gesetzt werden: " + ex.Message;
            }
            finally
            {
                _isApplying = false;
                // The button comes back only if control is still possible after the write.
                ApplyFanButton.IsEnabled = _canControlFans;
            }
        }

        private async void RestoreAutomatic_Click(object sender, RoutedEventArgs e)
        {
            await RestoreAutomaticAsync().ConfigureAwait(true);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Resetting the sentinels to -1 and leaving manual mode stops later refreshes from writing
        /// safety values again.
        /// </summary>
        public async Task RestoreAutomaticAsync()
        {
            try
            {
                await _fanControlService.RestoreAutomaticAsync().ConfigureAwait(true);
                ControlModeText.Text = "Automatik";
                _lastHardwarePercent = -1;
                _userRequestedPercent = -1;
                _safetyOverrideActive = false;
                _manualModeActive = false;
                await RefreshFanInfoAsync().ConfigureAwait(true);
                // Set after the refresh, which would otherwise replace it with its generic text.
                OperationStatusText.Text = "Automatische Lüftersteuerung wiederhergestellt.";
            }
            catch (Exception ex)
            {
                OperationStatusText.Text = "Automatik konnte nicht bestätigt werden: " + ex.Message;
            }
        }

        private async Task RefreshFanInfoAsync()
        {
            GpuFanControlInfo info;
            try
            {
                info = await _fanControlService.ReadFanInfoAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                OperationStatusText.Text = "Lüfterdaten konnten nicht gelesen werden: " + ex.Message;
                return;
            }

            // Control capability and the minimum are read again on every refresh, so both follow
            // the live state of the card.
            _canControlFans = info.CanControlFans;
            _minimumSafePercent = GpuFanSafetyPolicy.GetMinimumFanPercent(info);
            GpuNameText.Text = info.GpuName;
            FanCapabilityText.Text = info.ControlStateText + ": " + info.StatusText;
            TemperatureSafetyText.Text = BuildTemperatureSafetyText(info, _minimumSafePercent);
            FanCountText.Text = info.FanCount == 1
                ? "1 Lüfter erkannt"
                : $"{info.FanCount} Lüfter erkannt";
            BackendText.Text = info.CanControlFans
                ? "Schreibzugriff: verifiziert"
                : "Schreibzugriff: " + SanitizeFanControlText(info.ControlStateText);

            ActualFanPercentText.Text = info.ActualPercent.HasValue
                ? "Istwert: " + info.ActualPercent.Value.ToString(CultureInfo.CurrentCulture) + " %"
                : "Istwert: n. v.";

            LastApiErrorText.Text = string.IsNullOrWhiteSpace(info.LastApiError)
                ? string.Empty
                : "API: " + SanitizeFanControlText(info.LastApiError);

            // With no fans, the visuals are cleared, which stops the animation, and the method
            // returns before any safety write.
            if (!info.HasFans)
            {
                FanSlider.IsEnabled = false;
                ApplyFanButton.IsEnabled = false;
                FanVisuals.Clear();
                ControlModeText.Text = "Nicht verfügbar";
                OperationStatusText.Text = info.StatusText;
                return;
            }

            // Existing visuals are kept, so fans that stay in the list keep their current angle.
            EnsureFanVisualCount(info.FanCount);
            for (var i = 0; i < FanVisuals.Count; i++)
            {
                // When the reported fan count is larger than the sensor list, the extra fans get a
                // numbered name and no speed.
                var sensor = i < info.Fans.Count ? info.Fans[i] : null;
                FanVisuals[i].Name = sensor?.Name ?? $"GPU-Lüfter {i + 1}";
                // The pattern is false for a missing sensor, a null RPM or a value of 0 or less,
                // and the fan then stands still.
                FanVisuals[i].SpinRpm = sensor?.Rpm is > 0 ? sensor.Rpm.Value : 0;
                FanVisuals[i].RpmText = sensor?.Rpm is > 0
                    ? $"{sensor.Rpm.Value:N0} RPM"
                    : "Drehzahl n. v.";
            }

            FanSlider.IsEnabled = _canControlFans;
            ApplyFanButton.IsEnabled = _canControlFans && !_isApplying;

            // In manual mode the minimum may have changed since the last write, so the value is
            // checked again; in manual mode without control, the mode label is left as it is.
            if (_manualModeActive && _canControlFans)
            {
                await ApplySafetyOverrideIfNeededAsync().ConfigureAwait(true);
            }
            else if (!_manualModeActive)
            {
                ControlModeText.Text = _canControlFans ? "Automatik" : info.ControlStateText;
            }

            // In manual mode the status line keeps the result of the last write instead of showing
            // the generic hint.
            if (!_isApplying && !_manualModeActive)
            {
                OperationStatusText.Text = _canControlFans
                    ? "Bestätigen sendet den Wert erst nach verifizierter Vendor-Freigabe an die GPU."
                    : info.StatusText;
            }
        }

        private async Task ApplySafetyOverrideIfNeededAsync()
        {
            // Skipped while another write is pending, or when there is no user request to protect.
            if (_isApplying || _userRequestedPercent < 0)
                return;

            // Example: the user set 30 %. When the minimum rises to 45 %, 45 % is sent and the
            // override is on. When it later falls to 20 %, 30 % is sent again and the override is
            // off.
            var desiredPercent = Math.Max(_userRequestedPercent, _minimumSafePercent);
            _safetyOverrideActive = desiredPercent > _userRequestedPercent;
            ControlModeText.Text = BuildControlModeText();

            // When the value is unchanged, only the labels are refreshed and nothing is sent to
            // the card.
            if (desiredPercent == _lastHardwarePercent)
            {
                OperationStatusText.Text = BuildManualApplyText(_userRequestedPercent, desiredPercent);
                return;
            }

            _isApplying = true;
            ApplyFanButton.IsEnabled = false;

            try
            {
                var success = await _fanControlService.SetFanPercentAsync(desiredPercent).ConfigureAwait(true);
                if (success)
                {
                    _lastHardwarePercent = desiredPercent;
                    ControlModeText.Text = BuildControlModeText();
                    OperationStatusText.Text = BuildManualApplyText(_userRequestedPercent, desiredPercent);
                }
                else
                {
                    // A rejected safety write disables the slider and leaves the apply button off
                    // through the finally block.
                    _canControlFans = false;
                    FanSlider.IsEnabled = false;
                    OperationStatusText.Text = "Sicherheitsvorgabe wurde vom Treiber nicht übernommen. Manuelle Steuerung wurde deaktiviert.";
                }
            }
            catch (Exception ex)
            {
                OperationStatusText.Text = "Sicherheitsvorgabe konnte nicht gesetzt werden: " + ex.Message;
            }
            finally
            {
                _isApplying = false;
                ApplyFanButton.IsEnabled = _canControlFans;
            }
        }

        private string BuildControlModeText()
        {
            if (!_manualModeActive || _userRequestedPercent < 0)
                return "Automatik";

            // During an override the label shows the value last sent to the card, not the user's
            // value.
            return !_safetyOverrideActive
                ? $"Manuell: {_userRequestedPercent} %"
                : $"Sicherheits-Override: {_lastHardwarePercent} %";
        }

        private static string BuildManualApplyText(int requestedPercent, int safePercent)
        {
            // When the sent value is not above the requested one, there was no raise, so the plain
            // confirmation is shown.
            if (safePercent <= requestedPercent)
                return $"Lüftervorgabe auf {requestedPercent} % gesetzt und verifiziert. Automatik wird beim Schließen wiederhergestellt.";

            return $"Sicherheits-Override aktiv: Benutzerwert {requestedPercent} %, temporär {safePercent} % wegen Temperatur.";
        }

        private static string BuildTemperatureSafetyText(GpuFanControlInfo info, int minimumSafePercent)
        {
            var gpu = FormatTemperature(info.GpuTemperatureCelsius);
            var hotspot = FormatTemperature(info.GpuHotspotCelsius);
            var vram = FormatTemperature(info.VramTemperatureCelsius);

            // The no-sensor message appears only when all three temperatures are missing;
            // otherwise each missing one shows as not available.
            return !info.GpuTemperatureCelsius.HasValue && !info.GpuHotspotCelsius.HasValue && !info.VramTemperatureCelsius.HasValue
                ? "Temperatursensor nicht verfügbar. Die Schutzkurve greift automatisch, sobald verwertbare Werte anliegen."
                : $"Temperaturschutz: GPU {gpu}, Hotspot {hotspot}, VRAM {vram}. Mindestvorgabe aktuell {minimumSafePercent} %.";
        }

        private static string FormatTemperature(double? value)
        {
            return !value.HasValue ? "n. v." : $"{value.Value:N0} °C";
        }

        /// <summary>
        /// Replaces several vendor-tool names in driver text with one neutral label; the longer
        /// phrases come first because replacing the short name first would break them and leave the
        /// longer ones unmatched.
        /// </summary>
        private static string SanitizeFanControlText(string? text)
        {
            return string.IsNullOrWhiteSpace(text)
                ? string.Empty
                : text.Replace("MSI Afterburner Bridge", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase)
                    .Replace("MSI Afterburner Control Shared Memory", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase)
                    .Replace("MSI Afterburner Shared-Memory", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase)
                    .Replace("MSI Afterburner", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase)
                    .Replace("Afterburner", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds numbered visuals at the end or removes them from the end until the list matches the
        /// fan count; a count of 0 or less empties the list.
        /// </summary>
        private void EnsureFanVisualCount(int fanCount)
        {
            while (FanVisuals.Count < fanCount)
            {
                FanVisuals.Add(new GpuFanVisual($"GPU-Lüfter {FanVisuals.Count + 1}"));
            }

            while (FanVisuals.Count > fanCount)
            {
                FanVisuals.RemoveAt(FanVisuals.Count - 1);
            }
        }

        /// <summary>
        /// Binding item for one fan; Angle is rewritten by each animation frame and the other
        /// properties by each sensor refresh, each through SetProperty of its base class.
        /// </summary>
        public sealed class GpuFanVisual : ObservableObject
        {
            private string _name;
            private string _rpmText = "Drehzahl n. v.";
            private double _angle;
            private double _spinRpm;

            public GpuFanVisual(string name)
            {
                _name = name;
            }

            public string Name
            {
                get => _name;
                set => SetProperty(ref _name, value);
            }

            public string RpmText
            {
                get => _rpmText;
                set => SetProperty(ref _rpmText, value);
            }

            public double Angle
            {
                get => _angle;
                set => SetProperty(ref _angle, value);
            }

            public double SpinRpm
            {
                get => _spinRpm;
                set => SetProperty(ref _spinRpm, value);
            }
        }
    }
}
