using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Soak;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// One board's runtime state as the engine models it: reels, bitfield lamp rows, named lamps,
/// input states, the VFD text and the coin counts. A pure value with no device handles and no
/// behaviour, so the game logic and the tests build and read the same thing.
/// </summary>
/// <param name="HomedReelCount">How many reels have been homed.</param>
/// <param name="LampRows">The bitfield lamp rows.</param>
/// <param name="NamedLamps">Level intensity per named lamp.</param>
/// <param name="InputStates">Input name → state, for the board's input catalog.</param>
public sealed record BoardSnapshot(
    int Board,
    IReadOnlyList<ReelSnapshot> Reels,
    int HomedReelCount,
    IReadOnlyList<uint> LampRows,
    IReadOnlyDictionary<string, double> NamedLamps,
    IReadOnlyDictionary<string, bool> InputStates,
    string VfdText,
    long CoinsAccepted,
    long CoinsRejected,
    long CoinsDispensed)
{
    /// <summary>The cabinet's input-switch catalog.</summary>
    public IReadOnlyDictionary<string, CabinetInputDefinition> InputCatalog { get; init; } = CabinetInputCatalog.None;

    /// <summary>The board's lamp aliases.</summary>
    public CabinetLampAliases LampAliases { get; init; }

    /// <summary>The LED digit glyphs, ready to draw.</summary>
    public IReadOnlyList<string>? LedDigits { get; init; }

    /// <summary>Combined LED text, if digits are present.</summary>
    public string? LedText => LedDigits is null ? null : string.Concat(LedDigits);

    /// <summary>The captured video frames.</summary>
    public IReadOnlyList<CalypsoFrame> Video { get; init; } = [];

    /// <summary>The accounting counters.</summary>
    public CabinetAccountingSnapshot Stats { get; init; } = CabinetAccountingSnapshot.Empty;

    /// <summary>The cabinet-wide lifetime accounting.</summary>
    public CabinetLifetimeStats Lifetime { get; init; } = new();
}
