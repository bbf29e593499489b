using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Core.Boards.Pluto6;

/// <summary>The programs a checkout brings up and measures (<c>roms/targets.json</c>).</summary>
public sealed record BringupManifest(IReadOnlyList<BringupTarget> Targets);

/// <summary>One program brought up: its image, its part in a cabinet, and the machine it belongs to.</summary>
public sealed record BringupTarget(string Sha256, ProgramRole Role, string Machine);

/// <summary>A master and a station program measured linking as one machine.</summary>
public sealed record LinkPair(BringupTarget Master, BringupTarget Station);

/// <summary>Pairs a machine's master with its stations.</summary>
public static class LinkPairing
{
    /// <summary>Every master with every station of the same machine (names compared ignoring case).</summary>
    public static IReadOnlyList<LinkPair> Pair(IReadOnlyList<BringupTarget>? targets)
        => [.. (targets ?? [])
            .Where(target => !string.IsNullOrWhiteSpace(target.Machine))
            .GroupBy(target => target.Machine, StringComparer.OrdinalIgnoreCase)
            .SelectMany(machine => machine.Where(target => target.Role == ProgramRole.Master)
                .SelectMany(master => machine.Where(target => target.Role == ProgramRole.Station)
                    .Select(station => new LinkPair(master, station))))];
}
