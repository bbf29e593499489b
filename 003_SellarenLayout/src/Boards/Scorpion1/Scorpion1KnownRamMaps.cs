using System.Collections.Concurrent;
using Sellaren.Core.Boards.Scorpion1.Binding;

namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>
/// The autoplay RAM maps and switch presets of known ROMs, looked up by the
/// ROM's SHA-1.
/// </summary>
public static class Scorpion1KnownRamMaps
{
    /// <summary>The default start input.</summary>
    public const int DefaultStartInput = 0x11;

    /// <summary>
    /// Find returns the first entry whose SHA-1 matches. Start here equals DefaultStartInput
    /// (0x11), and the switch string equals DefaultSwitches.
    /// </summary>
    public static readonly Entry[] Entries =
    [
        new("Power Lines DX (POWLINEA/POWLINEB, MAME sc1pwrl)",
            "BC76683FDCBB2EF6B36163384FDF0B9F96723FB2",
            new()
            {
                Credit = [0x14F4],
                Bank = [0x1531],
                CellBytes = 2, CreditUnitPence = 10, BankUnitPence = 10,
                Start = 17,
                Holds = [0x0A, 0x0B, 0xD],
                Collect = 0x08,
                Other = [0x09, 0x10],
                Coins = [new(1, 20), new(3, 100)],
                PriceOfPlay = 20
            },
            "00 00 04 01 00 00 00 00")
    ];

    // The default switch-cell values.
    public const string DefaultSwitches = "00 00 04 01 00 00 00 00";

    /// <summary>Finds a known map by the ROM's own SHA-1 (case-insensitive).</summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The switch-cell values for a known ROM, or <c>null</c>.
    /// <paramref name="coinStrobe"/> is the strobe its coins sit on and
    /// <paramref name="why"/> says what the values are and which machine holds them.
    /// </summary>
    public static string? FindSwitches(string sha1, out int coinStrobe, out string? why)
    {
        // Linear, case-insensitive scan; the first matching hash wins.
        foreach (var (hash, cells, strobe, reason) in SwitchPresets)
            if (string.Equals(hash, sha1, StringComparison.OrdinalIgnoreCase))
            {
                coinStrobe = strobe;
                why = reason;
                return cells;
            }

        // A preset can carry strobe 0 or -1, so callers must test the null return rather than
        // coinStrobe to tell a miss from a hit.
        coinStrobe = 0;
        why = null;
        return null;
    }

    /// <summary>
    /// Kept apart from Entries; a hash may have a RAM map, a switch preset, both or neither.
    /// </summary>
    private static readonly (string Sha1, string Cells, int CoinStrobe, string Why)[] SwitchPresets =
    [
        ("7D7F6AFB06B8CF6FCB884DA11E99463BF766AE66",
            "00 00 00 00 00 00 00 00", -1,
            "Kings Club: every switch open (with input 24 closed it shows BIJVULLEN, refill) and the coin mech on the sound card's $3404 only (on strobe 0 too every coin shows ACCEPTOR ERROR 2)"),

        ("185513023E0C87D926E0E821ED94F121182880C1",
            "00 00 04 03 00 00 00 00", 0,
            "Twice As Nice: door switches 24 and 25 closed (its door check $9182 reads $30 and $31; with either open it restarts into its service path)")
    ];

    /// <summary>One known machine: name, SHA-1 of its ROM, its autoplay RAM map and its switch cells.</summary>
    public sealed record Entry(string Name, string Sha1, Scorpion1AutoplayProfile Autoplay, string? Switches = null);
}
