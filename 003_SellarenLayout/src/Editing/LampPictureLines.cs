namespace Sellaren.Layout.Editing;

using System;
using System.Collections.Immutable;
using System.Linq;

/// <summary>
/// Adding, changing and removing the lines that fade a lamp's picture up and down.
/// </summary>
/// <remarks>
/// A lamp that carries <see cref="LampElement.Lines"/> is lit by them, and the lamp's own
/// <see cref="LampElement.Lamp"/> binding is left unbound while it does.
/// </remarks>
public static class LampPictureLines
{
    /// <summary>Why a line cannot go on the lamp, or <c>null</c> when it can.</summary>
    public static string WhyNotAdd(LampElement lamp)
    {
        System.ArgumentNullException.ThrowIfNull(lamp);
        // Chasers are refused first, before the line count and the picture are looked at.
        if (lamp.Chaser is not null)
        {
            return "A chaser bulb is lit by the cabinet's own counter and cannot carry lamp lines.";
        }

        // A lamp with null lines counts as having none.
        if ((lamp.Lines?.Count ?? 0) >= 12)
        {
            return $"A lamp carries at most {12} lines.";
        }

        // The lit picture may come from the lamp itself or from any of its lines.
        if (string.IsNullOrEmpty(lamp.OnImage) && !(lamp.Lines ?? []).Any(line => !string.IsNullOrEmpty(line.OnImage)))
        {
            return "Give the lamp a lit picture first: the lines fade patches of it in.";
        }

        return null;
    }

    /// <summary>
    /// <paramref name="lamp"/> with one more line. A new line on the lamp's first line takes the binding the
    /// lamp had; any later one takes <see cref="LampChase.Unbound"/>.
    /// </summary>
    public static LampElement Add(LampElement lamp, LampPictureLine line = null)
    {
        string refused = WhyNotAdd(lamp);
        if (refused is not null)
        {
            throw new ArgumentException(refused, nameof(lamp));
        }

        var existing = lamp.Lines ?? [];
        // The first line inherits the lamp's binding, so the lamp still lights from the same lamp
        // once its own binding is cleared. A line that is passed in is used as it is.
        var fresh = line ?? new LampPictureLine
        {
            Lamp = existing.Count == 0 ? lamp.Lamp : LampChase.Unbound,
            Spot = StarterSpot,
        };
        return lamp with
        {
            Lines = [.. existing, fresh],

            // The lamp is lit by its lines now, not by its own binding.
            Lamp = LampChase.Unbound,
        };
    }

    /// <summary>
    /// <paramref name="lamp"/> with the line at <paramref name="index"/> replaced by what
    /// <paramref name="change"/> makes of it; an index out of range leaves the lamp as it was.
    /// </summary>
    public static LampElement Change(LampElement lamp, int index, Func<LampPictureLine, LampPictureLine> change)
    {
        System.ArgumentNullException.ThrowIfNull(lamp);
        System.ArgumentNullException.ThrowIfNull(change);
        var lines = lamp.Lines;
        // Null lines or an index out of range return the lamp unchanged and do not throw.
        if (lines is null || index < 0 || index >= lines.Count)
        {
            return lamp;
        }

        // The change goes into a copy, so the old list is never written.
        var changed = lines.ToArray();
        changed[index] = change(changed[index]);
        return lamp with { Lines = changed };
    }

    /// <summary>
    /// <paramref name="lamp"/> without that line: removing its last line leaves the lines empty, and the lamp
    /// takes that line's binding as its own again.
    /// </summary>
    public static LampElement Remove(LampElement lamp, int index)
    {
        System.ArgumentNullException.ThrowIfNull(lamp);
        var lines = lamp.Lines;
        if (lines is null || index < 0 || index >= lines.Count)
        {
            return lamp;
        }

        // Lines are removed by position, so an equal line elsewhere in the list stays.
        var kept = lines.Where((_, at) => at != index).ToArray();
        // Removing the last line undoes Add: the lines go back to null and the removed line's
        // binding lights the lamp again.
        return kept.Length == 0
            ? lamp with { Lines = null, Lamp = lines[index].Lamp }
            : lamp with { Lines = kept };
    }

    /// <summary>
    /// The spot a new line is given: centred on the lamp.
    /// </summary>
    public static LampSpot StarterSpot { get; } = new()
    {
        X = 0.5,
        Y = 0.5,
        Radius = 0.2,
        Feather = 0.6,
    };
}
