using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace Sellaren.Layout.Bundles;

/// <summary>The <c>--new-layout WIDTHxHEIGHT:start</c> command-line argument.</summary>
public static class NewLayoutArgument
{
    public const string Flag = "--new-layout";

    public const string DefaultStart = "default";

    /// <summary>The argument's value for <paramref name="launch"/>; an empty start becomes the default one.</summary>
    public static string Format(NewLayoutLaunch launch)
    {
        ArgumentNullException.ThrowIfNull(launch);
        // Lowercasing here matches TryParse, which lowercases the start it reads.
        string start = launch.Start.Length == 0 ? DefaultStart : launch.Start.ToLowerInvariant();
        return string.Create(CultureInfo.InvariantCulture, $"{launch.Width}x{launch.Height}:{start}");
    }

    /// <summary>Reads a value written by <see cref="Format"/>; positive sizes and a short plain start id only.</summary>
    public static bool TryParse(string? value, [NotNullWhen(true)] out NewLayoutLaunch? launch)
    {
        launch = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Exactly one colon: "1920x1080:default" gives width 1920, height 1080, start "default".
        string[] parts = value.Split(':');
        if (parts.Length != 2)
        {
            return false;
        }

        string[] size = parts[0].Split('x', 'X');
        // NumberStyles.None rejects signs, spaces and separators, so "+1920" and " 1920" fail, as
        // do values past int.MaxValue; zero fails the positive check.
        if (size.Length != 2
            || !int.TryParse(size[0], NumberStyles.None, CultureInfo.InvariantCulture, out int width)
            || !int.TryParse(size[1], NumberStyles.None, CultureInfo.InvariantCulture, out int height)
            || width <= 0 || height <= 0)
        {
            return false;
        }

        string start = parts[1];
        // The start must be 1 to 32 ASCII letters, digits, '-' or '_'.
        if (start.Length == 0 || start.Length > 32
            || !start.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            return false;
        }

        launch = new NewLayoutLaunch(width, height, start.ToLowerInvariant());
        return true;
    }

    /// <summary>The launch following the flag, or <see langword="null"/> when there is none or it is malformed.</summary>
    public static NewLayoutLaunch? ReadFrom(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        bool flagSeen = false;
        foreach (string argument in arguments)
        {
            if (flagSeen)
            {
                // Only the argument right after the first flag counts; a malformed value gives
                // null without looking for a later flag, and a trailing flag gives null.
                return TryParse(argument, out NewLayoutLaunch? launch) ? launch : null;
            }

            flagSeen = string.Equals(argument, Flag, StringComparison.OrdinalIgnoreCase);
        }

        return null;
    }

    /// <summary>The offered start matching <paramref name="start"/>, else the first one; empty when none are offered.</summary>
    public static string ResolveStart(NewLayoutChoices? choices, string start)
    {
        ArgumentNullException.ThrowIfNull(start);
        IReadOnlyList<NewLayoutStart>? starts = choices?.Starts;
        if (starts is null || starts.Count <= 0)
        {
            return string.Empty;
        }

        // An id that is not offered falls back to the first start; the returned id keeps the
        // offered casing.
        return starts.FirstOrDefault(s => string.Equals(s.Id, start, StringComparison.OrdinalIgnoreCase))?.Id
            ?? starts[0].Id;
    }
}
