using System.Globalization;
using Sellaren.Core.Boards.Adder5;
using Sellaren.Layout.Import;
using Sellaren.Layout.Boards.Scorpion5;

namespace Sellaren.Layout.Boards.Adder5;

/// <summary>
/// Writes a hardware profile from an installed game's program ROM.
/// </summary>
public static class Adder5ProfileGenerator
{
    /// <summary>
    /// The switch names that are closed when the program's switch-name table names them.
    /// </summary>
    public static readonly IReadOnlyList<string> ClosedDoorNames = ["GRNBUT", "TOPDOR", "BOTDOR"];

    /// <summary>
    /// Derives the profile from the program ROM, the .gam and the layout's screen orientations in
    /// order; a null or empty list is MFME's default, a single portrait screen.
    /// </summary>
    public static Adder5Profile Generate(
        IReadOnlyList<byte[]> programRom,
        string gamText,
        FmlSections? sections,
        IReadOnlyList<int>? screenOrientations)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        // One image serves both the Scorpion 5 derivation and the switch-name table read below.
        var image = Adder5Rom.BuildImage(programRom);
        var main = Scorpion5ProfileGenerator.Generate(programRom, image, gamText, sections);

        // The door switches are derived only when nothing upstream set Switches.
        if (main.Switches is null)
        {
            var table = Scorpion5SwitchTable.Read(image, "TOPDOR");
            // Only inputs 96 and up count. Distinct and Order keep each bit set once and list the
            // inputs in ascending order in provenance.
            var closed = table
                .Where(e => e.Item2 >= 96 && ClosedDoorNames.Contains(e.Item1))
                .Select(e => e.Item2)
                .Distinct()
                .Order()
                .ToArray();
            if (closed.Length > 0)
            {
                // Sixteen bytes give one bit per input for inputs 0 to 127. Input n is byte n/8,
                // bit n%8. Input 100 is byte 12, bit 4, so 0x10.
                var switches = new byte[16];
                foreach (var input in closed)
                    switches[input / 8] |= (byte)(1 << input % 8);
                main = main with
                {
                    Switches = string.Join(" ", switches.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))),
                };
                main = main with
                {
                    Provenance = main.Provenance +
                        $"; switches {string.Join(", ", closed)} closed: {string.Join(", ", ClosedDoorNames)} " +
                        $"in the program's Adder 5 switch-name table ({table.Count} names: " +
                        $"{string.Join(" ", table.Select(e => $"{e.Item1}={e.Item2}"))})",
                };
            }
        }

        // Any non-null field of a known entry replaces the derived value. A null field keeps the
        // derived one.
        if (Adder5KnownRoms.Find(main.ProgramRomSha1) is { } known)
        {
            main = main with
            {
                Autoplay = known.Autoplay ?? main.Autoplay,
                Switches = known.Switches ?? main.Switches,
                StartInput = known.StartInput ?? main.StartInput,
                Provenance = main.Provenance +
                    $"; {known.Name}: {(known.Autoplay is null ? "no autoplay map" : "the autoplay map")} " +
                    "from the Adder 5 known-ROM table (docs\\hardware\\adder5.md)",
            };
            // The jackpot key is applied on its own, because it also depends on whether the .gam
            // has a Jackpot line.
            main = WithKnownJackpotKey(main, known, gamText);
        }

        // A null list is treated as empty, which gives one screen at orientation 0.
        var orientations = screenOrientations ?? Array.Empty<int>();
        var screen1 = orientations.Count > 0 ? orientations[0] : 0;
        // With one screen, screen 2 mirrors screen 1.
        var screen2 = orientations.Count > 1 ? orientations[1] : screen1;
        // Zero orientations still count as one screen. Orientations after the second are kept in
        // provenance but unused.
        var profile = new Adder5Profile
        {
            ProgramRomSha1 = main.ProgramRomSha1,
            Screens = Math.Clamp(orientations.Count, 1, 2),
            Screen1Orientation = screen1,
            Screen2Orientation = screen2,
            Scorpion5 = main,
            Provenance = orientations.Count > 0
                ? string.Create(CultureInfo.InvariantCulture,
                    $"{orientations.Count} video screen(s) in the layout, orientation " +
                    $"{string.Join(", ", orientations)} (" +
                    $"{string.Join(", ", orientations.Select(o => { var (w, h) = Adder5Screens.Size(o); return $"{w} x {h}"; }))})")
                : "no video screen in the layout: MFME's default, 600 x 800 portrait",
        };

        return profile;
    }

    /// <summary>
    /// Supplies the code a known ROM's key table accepts where the .gam left it out. Only a .gam
    /// that has no <c>Jackpot</c> line of its own gets it; a game that was saved with a jackpot
    /// value is left alone.
    /// </summary>
    internal static Scorpion5Profile WithKnownJackpotKey(Scorpion5Profile main, Adder5KnownRoms.Entry known, string gamText)
    {
        // Where the .gam says something, what it says is the owner's and stands.
        if (known.JackpotKey is not { } key || HasLine(gamText, "Jackpot"))
            return main;
        // The key replaces the parsed one, and its rule is appended to the ROM-side provenance.
        return main with
        {
            JackpotKey = key,
            Provenance = main.Provenance + $"; jackpot key {key}: the .gam saves no Jackpot line; " +
                $"{known.JackpotRule}",
        };
    }

    /// <summary>
    /// The key must open the line after leading spaces and be followed by a space. "Jackpot=5" and
    /// "JackpotKey 3" do not count, and case matters. A null text counts as having no line.
    /// </summary>
    private static bool HasLine(string gamText, string key) =>
        gamText is not null &&
        gamText.Split('\n').Any(l => l.TrimStart().StartsWith(key + " ", StringComparison.Ordinal));
}
