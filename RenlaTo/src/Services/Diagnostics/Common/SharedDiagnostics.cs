/*
 * Keeps the running minimum and maximum per metric name across sensor snapshots and records
 * warning events when a metric reaches a rule's thresholds. AddSnapshot first folds every value
 * into the extremes, then checks each rule whose metric is present. Each rule yields at most one
 * event per snapshot: critical at or above CriticalThreshold, otherwise a warning at or above
 * WarningThreshold.
 */
using RenlaTo.Helpers;
using RenlaTo.Services.Diagnostics.Network;

namespace RenlaTo.Services.Diagnostics.Common;

public sealed class SensorSnapshot
{
  public DateTime Timestamp { get; init; } = DateTime.Now;
  public IReadOnlyDictionary<string, double> Values { get; init; } = new Dictionary<string, double>();
}

public sealed class WarningRule
{
  public string Name { get; init; } = string.Empty;
  public string MetricName { get; init; } = string.Empty;
  public double WarningThreshold { get; init; }
  public double CriticalThreshold { get; init; }
}

public sealed class WarningEvent
{
  public DateTime Timestamp { get; init; } = DateTime.Now;
  public string RuleName { get; init; } = string.Empty;
  public string Message { get; init; } = string.Empty;
  public DiagnosticResultStatus Status { get; init; } = DiagnosticResultStatus.Warnung;
}

public sealed class MonitoringService
{
  /// <summary>
  /// Keys are case-insensitive, so metric names that differ only in case share one entry.
  /// </summary>
  private readonly Dictionary<string, double> _minimumValues = new(StringComparer.OrdinalIgnoreCase);
  private readonly Dictionary<string, double> _maximumValues = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Events are only appended here, one list across all snapshots.
  /// </summary>
  private readonly List<WarningEvent> _events = [];

  public IReadOnlyDictionary<string, double> MinimumValues => _minimumValues;
  public IReadOnlyDictionary<string, double> MaximumValues => _maximumValues;
  public IReadOnlyList<WarningEvent> Events => _events;

  public void AddSnapshot(SensorSnapshot snapshot, IEnumerable<WarningRule> rules)
  {
    foreach (var item in snapshot.Values)
    {
      if (!_minimumValues.TryGetValue(item.Key, out var min) || item.Value < min)
        _minimumValues[item.Key] = item.Value;
      if (!_maximumValues.TryGetValue(item.Key, out var max) || item.Value > max)
        _maximumValues[item.Key] = item.Value;
    }

    foreach (var rule in rules)
    {
      // The lookup uses the comparer of the snapshot's own dictionary, not the case-insensitive
      // one of the extremes.
      if (!snapshot.Values.TryGetValue(rule.MetricName, out var value))
        continue;
      // Critical is tested first, so a value past both thresholds yields only the critical event.
      // Example with warning 70 and critical 90: 95 is critical, 80 is a warning and 60 yields
      // nothing.
      if (value >= rule.CriticalThreshold)
      {
        // The value is shown with at most one decimal, so 91.26 becomes 91.3.
        _events.Add(new WarningEvent { RuleName = rule.Name, Message = $"{rule.MetricName}: kritischer Wert {value:0.#}", Status = DiagnosticResultStatus.Kritisch });
      }
      else if (value >= rule.WarningThreshold)
      {
        _events.Add(new WarningEvent { RuleName = rule.Name, Message = $"{rule.MetricName}: erhöhter Wert {value:0.#}", Status = DiagnosticResultStatus.Warnung });
      }
    }
  }
}
