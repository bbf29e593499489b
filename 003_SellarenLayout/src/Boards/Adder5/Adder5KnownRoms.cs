using System.Globalization;
using Sellaren.Layout.Boards.Scorpion5;

namespace Sellaren.Layout.Boards.Adder5;

/// <summary>
/// Hardware facts about specific Adder 5 program ROMs that the ROM cannot state itself. Matched by
/// the SHA-1 the profile stores, and applied over the derived profile only where the fact is
/// genuinely about the ROM rather than about one machine of the type.
/// </summary>
internal static class Adder5KnownRoms
{
    /// <summary>The provenance rule for a ROM whose key table accepts only code 7.</summary>
    private const string Code7 =
        "the program's key table at {0} accepts only code 7 (PRIZ4, PRIZ3 and PRIZ2 closed)";

    /// <summary>The provenance rule for a ROM whose key table accepts only code 5.</summary>
    private const string Code5 =
        "the program's key table at {0} accepts only code 5 (PRIZ4 and PRIZ2 closed)";

    /// <summary>
    /// One ROM's facts. The SHA-1 keys the table rather than appearing inside the entry: an entry
    /// applies to an image that has not been built yet, when the only thing the profile knows is
    /// <see cref="Adder5Profile.ProgramRomSha1"/>.
    /// </summary>
    internal sealed record Entry(string Name)
    {
        /// <summary>The game's inputs when the .gam has no Switches line.</summary>
        public string? Switches { get; init; }
        /// <summary>
        /// The game's start input when the .gam has no line for it. Null keeps the one the derived
        /// profile has.
        /// </summary>
        public int? StartInput { get; init; }

        /// <summary>
        /// The game's attract autoplay map. Null keeps the derived profile's map.
        /// </summary>
        public Scorpion5AutoplayProfile? Autoplay { get; init; }

        /// <summary>
        /// The code the key table accepts. It becomes the profile's
        /// <see cref="Scorpion5Profile.JackpotKey"/> where the .gam saves no Jackpot line. Null leaves
        /// the parsed key alone, as a .gam that says what it means is authoritative.
        /// </summary>
        public int? JackpotKey { get; init; }

        /// <summary>Where and why of <see cref="JackpotKey"/>, for the profile's provenance record.</summary>
        public string? JackpotRule { get; init; }
    }

    /// <summary>An entry that records only the code the ROM's key table accepts.</summary>
    private static Entry Key(string name, int key, string rule, string where) =>
        new(name) { JackpotKey = key, JackpotRule = string.Format(CultureInfo.InvariantCulture, rule, where) };

    /// <summary>
    /// Keyed by program ROM SHA-1 and compared ignoring case, so lower- or upper-case hex from the
    /// profile finds the same entry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Entry> Roms = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["396AF315CF59FF75D41CA377D0D8F53EC21596DF"] = Key("Random Spinner DX", 7, Code7, "$2E914; with it the program reaches attract and enables its coin mech (headless, 21st October 2026)"),
        ["F8FC3CD4E03E8510146649B22E343284A480D349"] = Key("DOND Casino (Twin Screen)", 7, Code7, "$2F94C"),
        ["ADE5AE1764EB1889624B11CCC5A1FAEA093FC3EF"] = Key("Golden Winner", 7, Code7, "$2C38C"),
        ["5AB2FA1B999F6E5D27207E64A9445476DF7582CF"] = Key("Pink Panther", 7, Code7, "$2BC78"),
        ["9F9D003331821A79D3BB0901DD91AF8C19BBBC49"] = Key("Reel Cash", 7, Code7, "$2C584"),

        ["16D9C63F36BE622A11036AEFD39B55C6FBF162B4"] = Key("Cops & Robbers Safecracker £500", 5, Code5, "$2E518"),
        ["62B2898A53ECD832C9C9E06F54AB30E9DB5CFAB6"] = Key("Cops & Robbers Safecracker £70", 5, Code5, "$2E170"),
    };

    /// <summary>
    /// Returns null for a ROM not in the table. A null hash throws, as Dictionary does for a null
    /// key.
    /// </summary>
    public static Entry? Find(string sha1) => Roms.TryGetValue(sha1, out var entry) ? entry : null;
}
