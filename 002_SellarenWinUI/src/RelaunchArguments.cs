using System.Text;
using Sellaren.Layout.Bundles;

namespace Sellaren.WinUI;

/// <summary>Builds the argument vector handed to a fresh process when a relaunch is needed.</summary>
internal static class RelaunchArguments
{
    public const string Kiosk = "--kiosk";

    /// <summary>
    /// The arguments needed to come back up on the given bundle.
    /// </summary>
    public static IReadOnlyList<string> For(
        string bundlePath, bool kiosk, NewLayoutLaunch? newLayout = null, string? openNote = null)
    {
        ArgumentNullException.ThrowIfNull(bundlePath);

        // Capacity 6 is the most For adds: kiosk flag, bundle path, two layout arguments and two
        // note arguments.
        var args = new List<string>(6);
        if (kiosk) args.Add(Kiosk);
        args.Add(bundlePath);
        if (newLayout is not null)
        {
            args.Add("--new-layout");
            args.Add(NewLayoutArgument.Format(newLayout));
        }
        // A null, empty or whitespace-only note adds no arguments at all.
        if (!string.IsNullOrWhiteSpace(openNote))
        {
            // Base64 keeps the whole message as one argument, even when it spans several lines.
            args.Add(OpenNoteFlag);
            args.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(openNote)));
        }
        return args;
    }

    public const string OpenNoteFlag = "--open-note";

    /// <summary>The note a relaunched process was handed, if any.</summary>
    public static string? OpenNote(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        string? previous = null;
        foreach (var arg in arguments)
        {
            // Flag matching ignores case; the value is the argument right after the first flag,
            // and a trailing flag yields null.
            if (previous is not null &&
                string.Equals(previous, OpenNoteFlag, StringComparison.OrdinalIgnoreCase))
            {
                // Malformed Base64 yields null rather than throwing.
                try { return Encoding.UTF8.GetString(Convert.FromBase64String(arg)); }
                catch (FormatException) { return null; }
            }
            previous = arg;
        }
        return null;
    }
}
