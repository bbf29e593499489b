using Sellaren.Core.Boards.Pluto6;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// One cabinet station's identity and hardware wiring — what tells board 1 from board 2.
///
/// A station is a <see cref="BoardRuntime"/> plus its own card, battery and plug set, built from
/// the <em>same</em> load/run/save/save-as path the single cabinet always used. The per-station
/// differences are all here and nowhere else: the default <see cref="RomPath"/> can name a
/// different program binary, <see cref="CompactFlashRoot"/> and <see cref="BatteryPath"/> keep the
/// two stations' memory cards and NVRAM apart, <see cref="TerminalIdPlugNibble"/> gives each its
/// own player-machine id, and <see cref="Plugs"/> is its own plug assembly.
///
/// Nothing here is synthesised in place of those inputs: with the same program, the same game
/// file, the same battery path and the same plugs, every station is byte-for-byte the machine the
/// single cabinet was.
///
/// Record equality is structural, and that is what the pack's "same inputs, same bytes" promise
/// rests on (§6.5) — so it is what the startup log's fingerprint should be built from.
/// </summary>
internal sealed record CabinetStationProfile(
    int Board,
    string RomPath,
    string CompactFlashRoot,
    string BatteryPath,
    int TerminalIdPlugNibble,
    CabinetPlugs Plugs)
{
    /// <summary>
    /// How this station's plug lines map onto the board's physical coin paths, set on the edit
    /// pane (§4.3). Left unset, it is the type's default value.
    /// </summary>
    public PlugFitmentOverride Fitment { get; init; }
}
