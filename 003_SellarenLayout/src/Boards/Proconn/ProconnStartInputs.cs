namespace Sellaren.Layout.Boards.Proconn;

/// <summary>
/// The input line each known PROCONN program reads as START, used to seed a new program's profile.
/// </summary>
public static class ProconnStartInputs
{
    /// <summary>Known game programs and the line each one reads as START, by SHA1. Case-insensitive.</summary>
    private static readonly IReadOnlyDictionary<string, (string Name, int Line)> Starts =
        new Dictionary<string, (string, int)>(StringComparer.OrdinalIgnoreCase)
        {
            ["56C7C79205590B05D71CFEDE7A00C10506DF9FD1"] = ("Crazy Pays (285A30PN.101)", 17),
            ["BD36C193A8C8D46805E2F18A4B652331EE652C7F"] = ("Theme Park £5 (themepark.BIN)", 17),
            ["DA28EEA13FB04AE9FE93639DF7566AAA44EDCB86"] = ("Hit The Six £4.80 DX", 17),
            ["8C25D33548CA2D3202FCC976BFD0BDD017C5E61F"] = ("Trick or Treat (305A30PN-110)", 17),
            ["23A639A36711127BAE8B0CE68FAF396938071006"] = ("Jokers Wild £4 (jokerswild.bin)", 17),
            ["7608BC179A5505F73782EB87A389BFF691F56AD4"] = ("The Joker £10 (thejoker.bin)", 17),
            ["8811947FA9885E336A905E13AB595209878A1A65"] = ("Theme Park £8", 17),
        };

    /// <summary>
    /// The line that starts a game, or <c>null</c> when this program's wiring is unknown here.
    /// </summary>
    public static int? Find(string sha1) =>
        Starts.TryGetValue(sha1, out var entry) ? entry.Line : null;
}
