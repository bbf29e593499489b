using System.Linq;
using System.Globalization;
using Sellaren.Core.Buttons;

namespace Sellaren.Layout.Import;

/// <summary>
/// The role-based names for what a button that wears only its number in its
/// name can be taken to do.
/// </summary>
/// <remarks>
/// A button named only by its number takes the role the role table gives
/// its input, or the one its cabinet button stands for; one that has
/// neither and sits on a plain key takes the name that key stands for,
/// where that name is still free.
/// </remarks>
public static class FmlButtonRoles
{
    /// <summary>
    /// The name a button with nothing else to be called by is given.
    /// </summary>
    public static string Fallback(int input)
        => string.Create(CultureInfo.InvariantCulture, $"Input {input}");

    // The name a cabinet button bound to a standard role answers to.
    private static string? Bound(CabinetButton button) => button switch
    {
        CabinetButton.Hold1 => "Hold 1", CabinetButton.Hold2 => "Hold 2",
        CabinetButton.Hold3 => "Hold 3", CabinetButton.Collect => "Collect",
        CabinetButton.Cancel => "Cancel", CabinetButton.Autoplay => "Autoplay",
        _ => null,
    };

    /// <summary>
    /// The name a button on a given key is given, where the key stands for
    /// a role.
    /// </summary>
    public static string? ByKey(int key) => key switch
    {
        '1' or '2' or '3' => $"Hold {(char)key}",
        223 => "Cancel",
        ' ' => "Start",     // space
        _ => null,
    };

    /// <summary>
    /// The button and its input number, where the button's name is the
    /// placeholder for its number.
    /// </summary>
    private static (ButtonElement? Element, int Input) Unnamed(LayoutElement element)
        => element is ButtonElement b
            && b.Input is { } token
            && int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out int input)
            && string.Equals(b.Name, Fallback(input), StringComparison.Ordinal)
                ? (b, input)
                : (null, -1);

    /// <summary>
    /// The role names of the start, hold and collect inputs, by input number.
    /// </summary>
    public static Dictionary<int, string> Of(int? start, IReadOnlyList<int>? holds = null, int? collect = null)
    {
        var roles = new Dictionary<int, string>();
        // Negative inputs are skipped. TryAdd keeps the first role given to an input, so start
        // wins over a hold, and a hold over collect.
        if (start is { } s and >= 0) roles.TryAdd(s, "Start");
        for (int p = 0; p < (holds?.Count ?? 0); p++)
        {
            // Holds are listed in order, so entry 0 becomes "Hold 1".
            if (holds![p] >= 0) roles.TryAdd(holds[p], string.Create(CultureInfo.InvariantCulture, $"Hold {p + 1}"));
        }
        if (collect is { } c and >= 0) roles.TryAdd(c, "Collect");
        return roles;
    }

    /// <summary>
    /// A manifest's buttons bound to their role-based names.
    /// </summary>
    public static LayoutManifest Name(
        LayoutManifest manifest,
        IReadOnlyDictionary<int, string> roles)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(roles);

        bool renamed = false;
        var elements = manifest.Elements.Select(e =>
        {
            // Only a button named exactly "Input N" after its own numeric input matches. Any
            // button already given a name is left alone.
            var (button, input) = Unnamed(e);
            // The role table's name for its input, or else the name of the
            // cabinet button it is bound to.
            if (button is not null && (roles.TryGetValue(input, out string? name)
                || (name = Bound(button.Button)) is not null))
            {
                renamed = true;
                return button with { Name = name };
            }

            return e;
        }).ToArray();

        // Buttons that kept their number and sit on a plain key take the
        // name that key stands for, where that name is still free; toggles,
        // buttons hidden in view mode and coin or note inputs keep theirs.
        var taken = new HashSet<string>(
            [.. elements.OfType<ButtonElement>().Select(static b => b.Name ?? string.Empty)],
            StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < elements.Length; i++)
        {
            // Buttons renamed in the first pass no longer carry their number, so they are not
            // matched again.
            if (Unnamed(elements[i]).Element is not { Button: CabinetButton.None, Toggle: false, HideInViewMode: false } b) continue;
            if (b.Coin is not null || b.CoinPence is not null || b.Note is not null || b.NotePence is not null) continue;
            // Add both checks and reserves the name, ignoring case. Of two buttons on the same
            // key, only the first takes the name.
            if (b.Key is { Modifiers: 0 } chord && ByKey(chord.Key) is { } name && taken.Add(name))
            {
                elements[i] = b with { Name = name };
                renamed = true;
            }
        }

        // The start key is settled against the role table's start input.
        int? start = roles.Where(static r => r.Value == "Start").Select(static r => (int?)r.Key).FirstOrDefault();
        // Settle changes the array in place, so a copy is taken first to tell whether it changed
        // anything.
        var before = elements.ToArray();
        StandardStartKey.Settle(elements, start);
        renamed |= !before.SequenceEqual(elements);

        // When nothing was renamed, the same manifest instance is returned.
        return renamed ? manifest with { Elements = elements } : manifest;
    }

    /// <summary>
    /// The manifest with its start key settled, where no start input is known.
    /// </summary>
    public static LayoutManifest KeyStart(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // One copy is settled and the other is kept to compare against.
        var before = manifest.Elements.ToArray();
        var elements = manifest.Elements.ToArray();
        StandardStartKey.Settle(elements, (int?)null);
        return elements.SequenceEqual(before) ? manifest : manifest with { Elements = elements };
    }
}
