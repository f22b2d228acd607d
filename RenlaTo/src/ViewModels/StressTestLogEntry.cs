/*
 * Holds one immutable log line: its time, a level, a message and a foreground string, all set once
 * in the constructor, with the time also exposed as HH:mm:ss text.
 */
using System;

namespace RenlaTo.ViewModels;

public sealed class StressTestLogEntry
{
    public StressTestLogEntry(DateTime timestamp, string level, string message, string foreground)
    {
        Timestamp = timestamp;
        Level = level;
        Message = message;
        Foreground = foreground;
    }

    public DateTime Timestamp { get; }

    public string TimestampText => Timestamp.ToString("HH:mm:ss");

    public string Level { get; }

    public string Message { get; }

    public string Foreground { get; }
}
