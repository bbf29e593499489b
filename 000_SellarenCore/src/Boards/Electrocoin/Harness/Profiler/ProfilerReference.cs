namespace Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

/// <summary>A proven profile the profiler compares a ROM against: the game's ROM and the profile proved on it.</summary>
/// <param name="Name">The profile's name.</param>
/// <param name="Rom">The game ROM it was proved on.</param>
/// <param name="Profile">The profile.</param>
/// <param name="ProfileJson">The profile's JSON, as installed.</param>
public sealed record ProfilerReference(string Name, byte[] Rom, RomProfile Profile, string ProfileJson);
