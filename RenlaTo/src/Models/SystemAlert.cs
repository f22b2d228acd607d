using RenlaTo.Helpers;

namespace RenlaTo.Models;

/// <summary>
/// Ein ausgelöster Alarm; IsAcknowledged meldet Änderungen, damit Listen der Quittierung folgen.
/// </summary>
public sealed class SystemAlert : ObservableObject
{
    private bool _isAcknowledged;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public AlertSeverity Severity { get; set; }
    public DateTime CreatedAt { get; set; }

    public bool IsAcknowledged { get => _isAcknowledged; set => SetProperty(ref _isAcknowledged, value); }
}
