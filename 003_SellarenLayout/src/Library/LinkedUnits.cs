namespace Sellaren.Layout.Library;

using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Layout.Bundles;
using Layout.Import;

/// <summary>
/// What a .gam file links <em>to</em>. A two-unit game run in one cabinet is filed as two .gam files that
/// name each other: the player's carries a LinkType of 2 or more, the top box's carries an Instance line.
/// Those lines are read first; the file and folder names are the fallback.
/// </summary>
public static partial class LinkedUnits
{
    /// <summary>A bar top: "BAR TOP" contains TOP, but it is no linked unit.</summary>
    [GeneratedRegex(@"\bbar\s*top\b", RegexOptions.IgnoreCase)]
    private static partial Regex BarTop();

    /// <summary>The top box in words: TOP BOX or TBOX.</summary>
    [GeneratedRegex(@"top\s*box|\btbox\b", RegexOptions.IgnoreCase)]
    private static partial Regex TopBoxWords();

    /// <summary>A player unit in words: SLAVE, or PLAYER or PLY with a number.</summary>
    [GeneratedRegex(@"\bslave\s*\d*|\bplayer\s*\d|\bply\s*\d", RegexOptions.IgnoreCase)]
    private static partial Regex PlayerWords();

    /// <summary>"MASTER" as a whole word, not inside a longer one.</summary>
    [GeneratedRegex(@"\bmaster\b", RegexOptions.IgnoreCase)]
    private static partial Regex MasterWord();

    /// <summary>A group count in brackets, such as (1/2): one member of a linked group.</summary>
    [GeneratedRegex(@"\(\s*\d+\s*/\s*[2-9]\s*\)")]
    private static partial Regex GroupCount();

    /// <summary>A name that ends in TOP, or in TB after a lowercase letter.</summary>
    [GeneratedRegex(@"(?i:top)\s*$|[a-z]TB$")]
    private static partial Regex TopBoxSuffix();

    /// <summary>
    /// A file's link: the board's own regrouping first, then what the .gam says (<see cref="FromGam"/>),
    /// then its names (<see cref="FromNames"/>).
    /// </summary>
    public static LinkedUnit Of(string path, IProgramLayouts board)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The board's own regrouping overrides both the file's lines and its names; a null board
        // skips this step.
        if (board?.LinkRole(path) is { } regrouped) return regrouped;
        GamFile? gam = null;
        // Only an existing .gam file is read; any other path is judged by its names alone.
        if (path.EndsWith(".gam", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
        {
            // A file that cannot be read or parsed counts as having no .gam, so the names decide;
            // other exceptions still propagate.
            try { gam = GamFile.Load(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
        // The name of the immediate parent folder only; a file at a drive root gets an empty
        // string.
        var folder = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))) ?? string.Empty;
        // The .gam's Game line, when loaded, still feeds the name check if its own lines settle
        // nothing.
        return FromGam(gam) is { } linked ? linked : FromNames(Path.GetFileNameWithoutExtension(path), folder, gam?.Game);
    }

    /// <summary>What the .gam's own lines say: an Instance line marks the top box, a LinkType of 2 or more a player.</summary>
    public static LinkedUnit? FromGam(GamFile? gam) =>
        gam is null ? null :
        gam.Values("Instance").Count > 0 ? LinkedUnit.TopBox :
        int.TryParse(gam.Value("LinkType"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 2 ? LinkedUnit.Player :
        null;

    /// <summary>
    /// A bar top is checked first, because "BAR TOP" contains TOP; the top box comes before the player.
    /// </summary>
    public static LinkedUnit FromNames(string stem, string folder, string? game)
    {
        ArgumentNullException.ThrowIfNull(stem);
        ArgumentNullException.ThrowIfNull(folder);
        if (BarTop().IsMatch(stem)) return LinkedUnit.None;
        // Top-box tests run before player tests, so a stem with both kinds of word is a top box.
        // TB is case-sensitive: "FruitTB" matches, "FRUITTB" does not.
        if (TopBoxWords().IsMatch(stem) || MasterWord().IsMatch(stem) || TopBoxSuffix().IsMatch(stem)
            || TopBoxWords().IsMatch(folder) || game is not null && TopBoxWords().IsMatch(game) && !BarTop().IsMatch(game))
            return LinkedUnit.TopBox;
        // The group count is only looked for in the Game line, e.g. "(1/2)"; totals above 9 never
        // match.
        if (!PlayerWords().IsMatch(stem) && !PlayerWords().IsMatch(folder) && (game is null || !GroupCount().IsMatch(game)))
            return LinkedUnit.None;
        return LinkedUnit.Player;
    }

    /// <summary>
    /// None has no label.
    /// </summary>
    public static string? Name(LinkedUnit unit) => unit switch
    {
        LinkedUnit.TopBox => "top box",
        LinkedUnit.Player => "player",
        _ => null,
    };

    /// <summary>
    /// Exact, case-sensitive match on the labels from Name; any other text gives None.
    /// </summary>
    public static LinkedUnit Parse(string name) => name switch
    {
        "top box" => LinkedUnit.TopBox,
        "player" => LinkedUnit.Player,
        _ => LinkedUnit.None,
    };
}
