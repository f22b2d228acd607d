/*
 * Pairs a drive test mode with its display text, and ToString returns that text so a list control
 * can show the option directly.
 */
using RenlaTo.Services.Diagnostics.Drives;

namespace RenlaTo.ViewModels;

public sealed class DriveTestModeOption
{
    public DriveTestModeOption(DriveTestMode mode, string displayName)
    {
        Mode = mode;
        DisplayName = displayName;
    }

    public DriveTestMode Mode { get; }
    public string DisplayName { get; }
    public override string ToString() => DisplayName;
}
