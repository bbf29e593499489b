using Sellaren.Layout.Boards.Electrocoin;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

/// <summary>
/// The references the profiler proves a ROM against: the installed machines' ROMs and profiles, as
/// <see cref="ElectrocoinProfileReferences"/> reads them from the Layouts and ROMs folders.
/// </summary>
public static class ProfilerReferences
{
    public static IReadOnlyList<ProfilerReference> Load(string? layoutsFolder, string? romsFolder)
        => ElectrocoinProfileReferences.Load(layoutsFolder, romsFolder).References;
}
