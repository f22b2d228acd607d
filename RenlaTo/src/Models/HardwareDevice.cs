/*
 * Observable description of one hardware device with its sensors and detail entries; a new device
 * starts online, with LastSeen set to its creation time.
 */
using System.Collections.ObjectModel;
using RenlaTo.Helpers;

namespace RenlaTo.Models;

/// <summary>
/// Hardware-Gerät mit eigenen Kennzahlen.
/// </summary>
public sealed class HardwareDevice : ObservableObject
{
    private string _id = string.Empty;
    private string _name = string.Empty;
    private string _manufacturer = string.Empty;
    private string _model = string.Empty;
    private HardwareDeviceType _type = HardwareDeviceType.Unknown;
    private bool _isOnline = true;
    private DateTime _lastSeen = DateTime.Now;

    public string Id { get => _id; set => SetProperty(ref _id, value); }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public string Manufacturer { get => _manufacturer; set => SetProperty(ref _manufacturer, value); }

    public string Model { get => _model; set => SetProperty(ref _model, value); }

    public HardwareDeviceType Type { get => _type; set => SetProperty(ref _type, value); }

    /// <summary>
    /// StatusText is derived from this flag, so it is re-announced whenever SetProperty reports a
    /// change.
    /// </summary>
    public bool IsOnline { get => _isOnline; set { if (SetProperty(ref _isOnline, value)) OnPropertyChanged(nameof(StatusText)); } }

    public DateTime LastSeen { get => _lastSeen; set => SetProperty(ref _lastSeen, value); }

    public string StatusText => IsOnline ? "Online" : "Offline";

    /// <summary>
    /// Get-only collections: callers fill or clear them in place, and bindings observe those
    /// changes rather than a replaced instance.
    /// </summary>
    public ObservableCollection<HardwareSensor> Sensors { get; } = [];

    public ObservableCollection<HardwareDeviceDetail> Details { get; } = [];
}
