namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>
/// Known ACE Video ROM sets, found by the SHA-1 of their image.
/// </summary>
public static class AceVideoKnownRamMaps
{
    /// <summary>
    /// Input line that starts a game.
    /// </summary>
    public const int StartInput = 7;

    /// <summary>
    /// The coin channels: each line's bit and its value in pence.
    /// </summary>
    public static readonly IReadOnlyList<AceVideoCoinProfile> Coins =
    [
        new(1, 10),
        new(2, 10),
        new(4, 10),
        new(8, 50),
    ];

    /// <summary>
    /// The coin channels the autoplay maps credit through.
    /// </summary>
    public static readonly IReadOnlyList<AceVideoCoinProfile> AutoplayCoins =
    [
        new(1, 10),
        new(2, 10),
    ];

    /// <summary>
    /// Case-insensitive, so a lower-case hash finds the same entry as the upper-case one Sha1
    /// produces. Returns null when no set matches.
    /// </summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keep this below Coins and AutoplayCoins. Static initializers run in textual order, so
    /// declared above them it would capture a null coin list.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new(
            "Sidewinder (2_h05-2_h12)",
            "02229288EC8D1FA8BF7B35FC97709145D01E8B19",
            null,
            new AceVideoAutoplayProfile
            {
                Credit = [8253],
                CreditUnitPence = 10,
                Start = StartInput,
                Holds = [3, 4, 5, 6],
                Other = [0, 1, 2],
                Collect = 9,
                Coins = AutoplayCoins,
                PriceOfPlay = 10,
                PayoutPence = [0, 10, 10],
            }),
    ];

    /// <summary>
    /// One known ROM set.
    /// </summary>
    /// <param name="Name">The machine, and which board of it.</param>
    /// <param name="Sha1">SHA-1 of the 16 KB image.</param>
    /// <param name="Switches">
    /// The switch presets for the set, or <c>null</c> for the defaults.
    /// </param>
    /// <param name="Autoplay">
    /// The verified map, or <c>null</c> for a presets-only entry.
    /// </param>
    public sealed record Entry(
        string Name,
        string Sha1,
        string? Switches,
        AceVideoAutoplayProfile? Autoplay);
}
