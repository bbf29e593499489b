namespace Sellaren.Core.Profiler;

/// <summary>How a ROM is profiled.</summary>
/// <param name="Certify">Whether the draft is checked against the ROM once built.</param>
/// <param name="RunSoak">Whether a short automated play test verifies the autoplay map.</param>
/// <param name="SoakGames">How many games the play test plays.</param>
public sealed record ProfilerOptions(bool Certify, bool RunSoak, int SoakGames);
