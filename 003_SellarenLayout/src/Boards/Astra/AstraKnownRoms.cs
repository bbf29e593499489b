/*
 * Holds fixed hardware facts for known Astra main EPROMs, keyed by SHA-1 hex and matched
 * case-insensitively. There are three independent tables: full board entries, single-line coin
 * wiring, and saved-RAM boot. A hash may appear in any of them or none, so callers query each one
 * on its own.
 */
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// MDB Astras whose hardware is settled, keyed by main-EPROM SHA-1: their
/// FPGA, I/O, switch and opto types, their single-line coin wiring, and
/// which of them boot from saved RAM.
/// </summary>
public static class AstraKnownRoms
{
    /// <summary>
    /// Each coin reads its own meter bit: masks 1, 2, 8, 4 and 16 are bits 0, 1, 3, 2 and 4. No
    /// coin here is 50 pence.
    /// </summary>
    private static readonly IReadOnlyList<AstraCoinProfile> SingleLineFiveToTwoPounds = new[]
    {
        new AstraCoinProfile(5, 1),
        new AstraCoinProfile(10, 2),
        new AstraCoinProfile(20, 8),
        new AstraCoinProfile(100, 4),
        new AstraCoinProfile(200, 16)
    };

    /// <summary>
    /// Arguments follow Entry's order. Only the first two entries pass a hopper type of 1; the rest
    /// take the default 0. One entry lists four opto types, and the others list three.
    /// </summary>
    private static readonly Dictionary<string, Entry> Known =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["4D6F19E95E488E05174B2B025310852780E8D916"] =
                new("Party Time Arena master ptmv4-01", 2, 2, "40", null, new[] { 3, 3, 3 }, 1),
            ["675FD673085155FFD4211F2FB4C8E8252FE76072"] =
                new("Party Time Arena slave ptsv4-01", 2, 2, "00 08 20", 67, new[] { 3, 3, 3 }, 1),
            ["DCED84105DB4D81192383D7DFA31B57A88E440DB"] =
                new("River Boat Gambler rbg1_02", 1, 1, "00 08", 52, new[] { 0, 0, 0, 3 }),
            ["836E9E7C702C2882D03B6DD9A288EC4EE7088F10"] =
                new("Big 10 btu507", 1, 1, "80 08 40", 52, new[] { 3, 3, 3 }),
            ["84692AD3200B73BA4AD77FCAEC0BD7EFDEFEAA1A"] =
                new("Fortune Teller ft009", 1, 1, "80 08 60", 52, new[] { 3, 3, 3 })
        };

    /// <summary>
    /// Both hashes share one list instance.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<AstraCoinProfile>> SingleLine =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["E6EAD7112195A17797672112C7BBD4910AE6EB50"] = SingleLineFiveToTwoPounds,
            ["F4E3B84C0A6A23F2FE1482B97DC48FB44315101F"] = SingleLineFiveToTwoPounds
        };

    /// <summary>The Astra EPROMs which boot from saved RAM.</summary>
    private static readonly HashSet<string> SavedRamBoot = new(StringComparer.OrdinalIgnoreCase)
    {
        "43C06FF31D18DBFFF7B6CCC0403A2FE1C64BF4A6",
        "D84C333724BBA663C86334AA525FD5E6AB9A34A7",
        "20680D90E851EFD26C34FDFC0370361E821457D8"
    };

    /// <summary>Whether <paramref name="sha1"/> is one of them.</summary>
    public static bool BootsFromSavedRam(string? sha1) =>
        sha1 is not null && SavedRamBoot.Contains(sha1);

    /// <summary>
    /// Null when no single-line wiring is recorded for the hash.
    /// </summary>
    public static IReadOnlyList<AstraCoinProfile>? SingleLineCoins(string sha1) =>
        SingleLine.GetValueOrDefault(sha1);

    public static Entry? Find(string sha1) => Known.GetValueOrDefault(sha1);

    /// <summary>
    /// StartInput is null where none is recorded. Switches is kept as text of space-separated hex
    /// byte pairs.
    /// </summary>
    public sealed record Entry(
        string Name,
        int FpgaType,
        int IoType,
        string Switches,
        int? StartInput,
        IReadOnlyList<int> OptoTypes,
        int HopperType = 0);
}
