/*
 * Describes one selectable CPU stress test with fixed display texts, an icon and an accent brush.
 * It has an IsActive flag that raises change notifications, and it creates the test through a
 * factory supplied by the caller.
 */
using System;
using RenlaTo.Helpers;
using RenlaTo.Services.Diagnostics;

namespace RenlaTo.ViewModels;

public sealed class CpuStressTestOption : ObservableObject
{
    private readonly Func<IStressTest> _createTest;
    private bool _isActive;

    public CpuStressTestOption(
        string name,
        string detail,
        string description,
        string iconPathData,
        string accentBrush,
        Func<IStressTest> createTest)
    {
        Name = name;
        Detail = detail;
        Description = description;
        IconPathData = iconPathData;
        AccentBrush = accentBrush;
        _createTest = createTest;
    }

    public string Name { get; }

    public string Detail { get; }

    public string Description { get; }

    public string IconPathData { get; }

    public string AccentBrush { get; }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    /// <summary>
    /// Calls the supplied factory on every call and caches nothing, so whether instances are shared
    /// depends entirely on the factory.
    /// </summary>
    public IStressTest CreateTest() => _createTest();
}
