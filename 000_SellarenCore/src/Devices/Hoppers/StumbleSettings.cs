namespace Sellaren.Core.Devices.Hoppers;

/// <summary>
/// A hopper's stumbles: the chance a coin starts a run of missed beats, and
/// the shortest and longest run.
/// </summary>
public sealed record StumbleSettings(double StartProbability, int RunMin, int RunMax);
