using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Core.Boards.Pluto6;

/// <summary>
/// The three plugs a Pluto 6 cabinet wears on its board: the percentage key, the stake key and
/// the jackpot key, each read by the program as it boots.
/// </summary>
/// <param name="PercentageKey">The percentage key, 0 (no plug) to 15.</param>
/// <param name="StakeKey">The stake key, 0 to 7.</param>
/// <param name="JackpotKey">The jackpot key, 0 (no jackpot key) to 15.</param>
public sealed record CabinetPlugs(int PercentageKey, int StakeKey, int JackpotKey)
{
    /// <summary>
    /// The plugs a board boots with when nothing is recorded for its program: a 90% key, the
    /// first stake and the first jackpot.
    /// </summary>
    public static CabinetPlugs ProgramFallback { get; } = new(11, 1, 1);

    /// <summary>
    /// The plug set the program's record says it was watched accepting, or null when its record
    /// holds none. A null <paramref name="store"/> reads <see cref="ProgramRecordStore.Default"/>.
    /// </summary>
    public static CabinetPlugs? RecordedForProgram(string? imageSha256, ProgramRecordStore? store = null)
    {
        if (string.IsNullOrEmpty(imageSha256)
            || !(store ?? ProgramRecordStore.Default).TryGet(imageSha256, out var record)
            || record?.Plugs is not { } plugs)
        {
            return null;
        }

        return new CabinetPlugs(plugs.PercentageKey, plugs.StakeKey, plugs.JackpotKey);
    }

    /// <summary>The program's recorded plug set, else <see cref="ProgramFallback"/>.</summary>
    public static CabinetPlugs ForProgram(string? imageSha256, ProgramRecordStore? store)
        => RecordedForProgram(imageSha256, store) ?? ProgramFallback;
}
