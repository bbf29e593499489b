using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// One loadable game: a ROM together with the NVRAM battery and machine state that belong to it.
/// </summary>
/// <remarks>
/// Batteries live in <see cref="PfmeStorage.DataDirectory"/>, named by scope, so switching
/// ROMs keeps each game's own save.
/// </remarks>
internal sealed record CabinetProfile(
    string RomPath,
    string CompactFlashRoot,
    string RomSha256,
    string BatteryPath,
    string MachineStatePath,
    bool AutoCommission,
    string? LayoutPath,
    string? LayoutId,
    string Name)
{
    /// <summary>
    /// Whether the machine runs a closed Door Rests circuit.
    /// <see cref="CabinetProfileFactory"/> sets this from the double-decker master ROM's hash.
    /// </summary>
    public bool DoorRestsClosedCircuit { get; init; }

    /// <summary>The station boards' ROM profiles, in board order.</summary>
    public IReadOnlyList<CabinetStationProfile> Stations { get; init; } = [];

    /// <summary>
    /// The seat this machine's host ROM is seated on, as its 1-based terminal number (board 0 is terminal 1).
    /// Null when the host ROM is not seated as a game ROM, and for a machine that boots a loose ROM file.
    /// </summary>
    public int? HostBoardSeat { get; init; }

    /// <summary>
    /// Board number of the host ROM's layout binding; a loose-file machine is always its own board 0.
    /// </summary>
    public int HostBoardNumber { get; init; }

    /// <summary>The host ROM's plug fitment from its layout binding.</summary>
    public PlugFitmentOverride HostFitment { get; init; }

    /// <summary>
    /// The SHA-256 of the host ROM's embedded card program. Null when the ROM carries no embedded card;
    /// then <see cref="RomSha256"/> alone names the machine.
    /// </summary>
    public string? CardProgramSha256 { get; init; }

    /// <summary>A profile with no loaded ROM. It never commissions a machine.</summary>
    public static CabinetProfile None { get; } = new(
        string.Empty,
        string.Empty,
        string.Empty,
        CabinetScope.BatteryPath("none"),
        CabinetScope.MachineStatePath("none"),
        AutoCommission: false,
        LayoutPath: null,
        LayoutId: null,
        Name: "No machine");
}
