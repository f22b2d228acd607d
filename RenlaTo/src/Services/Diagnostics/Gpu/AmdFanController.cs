/*
 * Wraps two fan-writing paths behind IGpuFanController for AMD cards: a native ADL controller
 * created by Detect, and a compatibility path reached through the static
 * MsiAfterburnerFanController. Writes try ADL first and fall back to the compatibility path.
 * _activeWriteBackend records which path succeeded, so VerifyWrite reads the value back from that
 * same path. Before the first compatibility write the current fan state is captured, and
 * RestoreAutomaticFanControl later puts that state back rather than simply forcing automatic mode.
 * Failures are stored in _lastError for GetLastError, and compatibility errors are rewritten to
 * show only the neutral path label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaTo.Services.Diagnostics.Gpu;

internal sealed class AmdFanController : IGpuFanController
{
    /// <summary>
    /// Shown instead of the tool's own name, both in BackendName and in merged error texts.
    /// </summary>
    private const string CompatibilityBackendName = "AMD-Kompatibilitätspfad";

    /// <summary>
    /// Null until Detect manages to create it, and null again after Dispose; Detect reuses an
    /// existing instance rather than creating a second one.
    /// </summary>
    private AmdAdlFanController? _adlController;
    /// <summary>
    /// Set only by a successful SetManualFanPercent and reset to None by
    /// RestoreAutomaticFanControl; it decides which path VerifyWrite reads from.
    /// </summary>
    private FanWriteBackend _activeWriteBackend = FanWriteBackend.None;
    private string _lastError = string.Empty;
    private bool _afterburnerAvailable;
    /// <summary>
    /// These fields hold the compatibility fan state from before this class first wrote to it.
    /// _afterburnerOriginalAutomatic starts true, so a failed or missing capture leads to a restore
    /// of automatic mode.
    /// </summary>
    private bool _afterburnerOriginalCaptured;
    private bool _afterburnerOriginalAutomatic = true;
    private int? _afterburnerOriginalPercent;
    /// <summary>
    /// True after a successful compatibility write, so RestoreAutomaticFanControl touches that path
    /// only when this class changed it.
    /// </summary>
    private bool _usedAfterburner;

    /// <summary>
    /// Before any write succeeds, the name follows availability: the compatibility label if that
    /// path was detected, otherwise ADL. After a write, it names the path actually used.
    /// </summary>
    public string BackendName => _activeWriteBackend == FanWriteBackend.Adl
        ? "AMD ADL"
        : _activeWriteBackend == FanWriteBackend.Compatibility
            ? CompatibilityBackendName
            : _afterburnerAvailable
                ? CompatibilityBackendName
                : "AMD ADL";

    /// <summary>
    /// Succeeds when either path is usable; the error text is set only when both are missing.
    /// </summary>
    public bool Detect()
    {
        _adlController ??= AmdAdlFanController.TryCreate(false);
        _afterburnerAvailable = MsiAfterburnerFanController.IsAvailable();

        if (_adlController is not null || _afterburnerAvailable)
        {
            return true;
        }

        _lastError = "AMD ADLX/ADL nicht verfügbar oder von diesem Treiber nicht unterstützt. Kompatibilitätspfad nicht verfügbar.";
        return false;
    }

    public bool IsSupported()
    {
        // Detect runs lazily, and only when neither path is known yet, so a caller may call
        // IsSupported without calling Detect first.
        if (_adlController is null && !_afterburnerAvailable && !Detect())
        {
            return false;
        }

        // An ADL controller that loaded but reports zero fans counts as unsupported unless the
        // compatibility path exists.
        if (_adlController?.FanCount > 0 || _afterburnerAvailable)
        {
            return true;
        }

        _lastError = "AMD ADL wurde geladen, meldet aber keinen schreibbaren GPU-Lüfterpfad.";
        return false;
    }

    public GpuFanBackendStatus GetFanStatus()
    {
        // The compatibility path is read first because it reports both the percent and the mode;
        // if that read fails, control falls through to ADL.
        if (_afterburnerAvailable && MsiAfterburnerFanController.TryReadFanState(out var percent, out var isAutomatic))
        {
            return new GpuFanBackendStatus
            {
                IsSupported = true,
                IsManual = !isAutomatic,
                Percent = percent,
                LastError = _lastError
            };
        }

        if (_adlController is null && !Detect())
        {
            return new GpuFanBackendStatus
            {
                IsSupported = false,
                LastError = _lastError
            };
        }

        // Percent stays null when there is no ADL controller or the read fails.
        var fanPercent = _adlController?.TryGetFanPercent(out var value) == true
            ? value
            : (int?)null;

        return new GpuFanBackendStatus
        {
            IsSupported = IsSupported(),
            IsManual = fanPercent.HasValue,
            Percent = fanPercent,
            LastError = _lastError
        };
    }

    public bool SetManualFanPercent(int percent)
    {
        if (!IsSupported())
        {
            return false;
        }

        // Out-of-range requests are clamped instead of rejected: 150 becomes 100, and -10 becomes
        // 0.
        var clampedPercent = Math.Clamp(percent, 0, 100);
        var adlError = string.Empty;

        // ADL is tried only when it reports at least one fan. A rejected write sets adlError, so a
        // later compatibility failure can include that text.
        if (_adlController?.FanCount > 0 && _adlController.SetFanPercent(clampedPercent))
        {
            _activeWriteBackend = FanWriteBackend.Adl;
            _lastError = string.Empty;
            return true;
        }

        if (_adlController is not null)
        {
            adlError = "AMD ADL hat den Lüfter-Schreibaufruf abgelehnt.";
        }

        if (_afterburnerAvailable)
        {
            // Must run before the write, so the captured state is the one from before this class
            // changed anything.
            CaptureCompatibilityOriginalState();
            if (MsiAfterburnerFanController.TrySetFanPercent(clampedPercent))
            {
                _usedAfterburner = true;
                _activeWriteBackend = FanWriteBackend.Compatibility;
                _lastError = string.Empty;
                return true;
            }

            var compatibilityError = SanitizeCompatibilityError(MsiAfterburnerFanController.GetLastError());
            // When both paths fail, the message joins them: the ADL rejection text, then
            // "Fallback", the label and the compatibility error.
            _lastError = string.IsNullOrWhiteSpace(adlError)
                ? compatibilityError
                : $"{adlError} Fallback {CompatibilityBackendName}: {compatibilityError}";
            return false;
        }

        // Reached when the compatibility path is absent; the same rejection text is used whether
        // or not ADL was present.
        _lastError = string.IsNullOrWhiteSpace(adlError)
            ? "AMD ADL hat den Lüfter-Schreibaufruf abgelehnt."
            : adlError;
        return false;
    }

    public bool RestoreAutomaticFanControl()
    {
        var wasFullyRestored = true;
        var errors = new List<string>();

        // ADL restore failures are collected instead of thrown, so the compatibility path is still
        // restored afterwards.
        if (_adlController is not null)
        {
            try
            {
                _adlController.RestoreAutomatic();
            }
            catch (Exception exception)
            {
                wasFullyRestored = false;
                errors.Add(exception.Message);
            }
        }

        if (_usedAfterburner)
        {
            var restoredAfterburner = RestoreCompatibilityOriginalState();
            wasFullyRestored &= restoredAfterburner;
            // Once the original is back, the next write session captures the state anew.
            _afterburnerOriginalCaptured &= !restoredAfterburner;
            if (!restoredAfterburner)
            {
                errors.Add(SanitizeCompatibilityError(MsiAfterburnerFanController.GetLastError()));
            }
        }

        // State is reset even after a partial failure, so the next write starts a new session. The
        // error texts of the failed steps are joined with spaces, and blank ones are dropped.
        _activeWriteBackend = FanWriteBackend.None;
        _usedAfterburner = false;
        _lastError = wasFullyRestored
            ? string.Empty
            : string.Join(" ", errors.Where(error => !string.IsNullOrWhiteSpace(error)));
        return wasFullyRestored;
    }

    public bool VerifyWrite(int expectedPercent)
    {
        if (_activeWriteBackend == FanWriteBackend.Compatibility)
        {
            return VerifyCompatibilityWrite(expectedPercent);
        }

        // Covers both ADL and the None state before any successful write. A missing controller or
        // a failed read counts as unverified.
        if (_adlController?.TryGetFanPercent(out var actualPercent) != true)
        {
            _lastError = "AMD ADL liefert keinen verifizierbaren Lüfter-Istwert.";
            return false;
        }

        // A deviation of up to 5 points passes. For an expected 60, readings from 55 to 65 are
        // accepted, so 66 fails.
        var wasVerified = Math.Abs(actualPercent - expectedPercent) <= 5;
        if (!wasVerified)
        {
            _lastError = $"Der Treiber hat den Lüfterwert nicht übernommen. Soll {expectedPercent} %, Ist {actualPercent} %.";
        }

        return wasVerified;
    }

    public string GetLastError()
    {
        return _lastError;
    }

    /// <summary>
    /// Restores fan control before releasing ADL, because the restore uses the controller; clearing
    /// the field lets a later Detect create a new one.
    /// </summary>
    public void Dispose()
    {
        RestoreAutomaticFanControl();
        _adlController?.Dispose();
        _adlController = null;
    }

    private void CaptureCompatibilityOriginalState()
    {
        // Only the first capture since the last restore counts, so later writes cannot overwrite
        // the original state with a value this class set itself.
        if (_afterburnerOriginalCaptured)
        {
            return;
        }

        // Marked as captured even when the read fails, so the defaults set below (automatic, no
        // percent) are what the restore uses.
        _afterburnerOriginalCaptured = true;
        if (!MsiAfterburnerFanController.TryReadFanState(out var percent, out var isAutomatic))
        {
            _afterburnerOriginalPercent = null;
            _afterburnerOriginalAutomatic = true;
            return;
        }

        _afterburnerOriginalPercent = percent;
        _afterburnerOriginalAutomatic = isAutomatic;
    }

    private bool RestoreCompatibilityOriginalState()
    {
        // Without a capture there is no known earlier state, so automatic mode is the target.
        if (!_afterburnerOriginalCaptured)
        {
            return MsiAfterburnerFanController.TryRestoreAutomatic();
        }

        if (_afterburnerOriginalAutomatic || !_afterburnerOriginalPercent.HasValue)
        {
            return MsiAfterburnerFanController.TryRestoreAutomatic();
        }

        // The earlier manual percent is written back through the same write call used for normal
        // writes.
        return MsiAfterburnerFanController.TrySetFanPercent(_afterburnerOriginalPercent.Value);
    }

    private bool VerifyCompatibilityWrite(int expectedPercent)
    {
        if (!MsiAfterburnerFanController.TryReadFanState(out var actualPercent, out var isAutomatic))
        {
            _lastError = SanitizeCompatibilityError(MsiAfterburnerFanController.GetLastError());
            return false;
        }

        // A reading in automatic mode fails even if the percent matches, since the manual write
        // did not take hold.
        if (isAutomatic)
        {
            _lastError = "Der Kompatibilitätspfad meldet weiterhin Automatik statt manuellem Lüftermodus.";
            return false;
        }

        var wasVerified = Math.Abs(actualPercent - expectedPercent) <= 5;
        if (!wasVerified)
        {
            _lastError = $"Der Kompatibilitätspfad hat den Lüfterwert nicht übernommen. Soll {expectedPercent} %, Ist {actualPercent} %.";
        }

        return wasVerified;
    }

    /// <summary>
    /// Replaces the longer name variants first, so a shorter replacement cannot split a longer
    /// phrase, and case is ignored. Null or blank input becomes a generic text saying the value
    /// could not be verified.
    /// </summary>
    private static string SanitizeCompatibilityError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return "Der Kompatibilitätspfad konnte den Lüfterwert nicht verifizieren.";
        }

        return error
            .Replace("MSI Afterburner Bridge", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase)
            .Replace("MSI Afterburner Control Shared Memory", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase)
            .Replace("MSI Afterburner Shared-Memory", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase)
            .Replace("MSI Afterburner", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase)
            .Replace("Afterburner", "Kompatibilitätspfad", StringComparison.OrdinalIgnoreCase);
    }

    private enum FanWriteBackend
    {
        None,
        Adl,
        Compatibility
    }
}
