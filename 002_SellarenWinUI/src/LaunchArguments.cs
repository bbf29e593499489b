using System;
using System.Collections.Generic;
using System.Linq;

using Sellaren.Layout.Arcade;

namespace Sellaren.WinUI;

/// <summary>
/// The launch flags this process was started with. They are parsed once, on first use, from the process
/// command line, and everything downstream reads the resulting record.
/// </summary>
/// <remarks>
/// A flag this process does not know is ignored rather than treated as an error.
/// </remarks>
internal static class LaunchArguments
{
    /// <summary>The flag that asks for kiosk mode.</summary>
    public const string KioskFlag = "--kiosk";

    /// <summary>The flag that asks for unattended play.</summary>
    public const string AutoplayFlag = "--george";

    /// <summary>
    /// An alternative spelling, accepted as a synonym of <see cref="AutoplayFlag"/>.
    /// </summary>
    public const string PfmeAutoplayFlag = "--autoplay";

    /// <summary>The flag that turns the audio service on or off at launch; takes <c>on</c> or <c>off</c>.</summary>
    public const string SoundFlag = "--sound";

    /// <summary>
    /// The flag that turns the play-statistics service on or off at launch; takes <c>on</c> or <c>off</c>.
    /// </summary>
    public const string StatsFlag = "--stats";

    /// <summary>The flag that names the skin to use; takes the skin's name.</summary>
    public const string SkinFlag = "--skin";

    /// <summary>The flag that names the arcade window cell to open in; takes the cell.</summary>
    public const string WindowFlag = "--window";

    /// <summary>The flag that asks for a transparent backdrop.</summary>
    public const string TransparentFlag = "--transparent";

    /// <summary>
    /// Skip(1) drops the executable path, which GetCommandLineArgs always puts first. The Lazy
    /// parses the command line once, on first read of Current.
    /// </summary>
    private static readonly Lazy<LaunchRequest> ThisProcess = new(() => Parse(Environment.GetCommandLineArgs().Skip(1)));

    /// <summary>The resolved launch request for this process.</summary>
    public static LaunchRequest Current => ThisProcess.Value;

    /// <summary>Reads the given command-line arguments into a launch request.</summary>
    /// <remarks>
    /// A value-consuming flag whose value is missing or malformed is ignored rather than given a substitute
    /// value. When nothing was asked for, <see cref="LaunchRequest.None"/> is returned.
    /// </remarks>
    public static LaunchRequest Parse(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        bool kiosk = false;
        bool autoplay = false;
        bool transparent = false;
        bool? sound = null;
        bool? stats = null;
        string? skin = null;
        ArcadeCell? window = null;
        // Holds the value-consuming flag whose value should be the next argument. At most one is
        // pending at a time.
        string? pending = null;

        foreach (string argument in arguments)
        {
            if (pending is not null)
            {
                // The flag is taken and pending is cleared before the value is tried, so a
                // rejected value never leaves the flag waiting. In `--sound --kiosk`, the
                // `--kiosk` is not claimed and falls through to set kiosk.
                string flag = pending;
                pending = null;
                if (TryReadValue(flag, argument, ref sound, ref stats, ref window, ref skin))
                {
                    continue;
                }
            }

            if (Is(argument, KioskFlag))
            {
                kiosk = true;
            }
            else if (Is(argument, AutoplayFlag) || Is(argument, PfmeAutoplayFlag))
            {
                autoplay = true;
            }
            else if (Is(argument, TransparentFlag))
            {
                transparent = true;
            }
            else if (Is(argument, SoundFlag) || Is(argument, StatsFlag) || Is(argument, SkinFlag) || Is(argument, WindowFlag))
            {
                // A value-consuming flag: its value arrives as its own argument, and is claimed above
                // rather than read as a flag. Without this, `--sound off` reads its `off` as an
                // unrecognised argument and the switch silently defaults.
                pending = argument;
            }
            // Anything else is ignored.
        }

        // A value-consuming flag that ends the argument list leaves pending set and is dropped
        // here.
        if (!kiosk && !autoplay && !transparent && sound is null && stats is null && window is null && skin is null)
        {
            return LaunchRequest.None;
        }

        return new LaunchRequest(kiosk, window, autoplay, sound, stats, skin, transparent);
    }

    private static bool Is(string argument, string flag)
    {
        // Case-insensitive.
        return string.Equals(argument, flag, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Claims <paramref name="value"/> as the value of the value-consuming <paramref name="flag"/>. The first
    /// valid value for a flag wins. A missing or malformed value is not claimed, so the argument is then
    /// read as a flag of its own.
    /// </summary>
    private static bool TryReadValue(string flag, string value, ref bool? sound, ref bool? stats, ref ArcadeCell? window, ref string? skin)
    {
        if (Is(flag, SkinFlag))
        {
            // Any word names a skin, as long as it is not another flag.
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith("--", StringComparison.Ordinal))
            {
                return false;
            }

            // The first skin wins, but a repeated one still returns true. In `--skin a --skin b`,
            // the `b` is consumed rather than read as a flag.
            skin ??= value;
            return true;
        }

        if (Is(flag, WindowFlag))
        {
            if (!ArcadeWindowArgument.TryParse(value, out ArcadeCell cell))
            {
                return false;
            }

            window ??= cell;
            return true;
        }

        // Only on and off are accepted, in any case. A value such as 1 or yes is rejected and then
        // read as a flag.
        bool? onOff = Is(value, "on") ? true : Is(value, "off") ? false : null;
        if (onOff is null)
        {
            return false;
        }

        if (Is(flag, SoundFlag))
        {
            sound ??= onOff;
        }
        else
        {
            stats ??= onOff;
        }
        return true;
    }
}

/// <summary>
/// What the arguments asked for. Every optional field is explicit about having been asked — <c>Sound = null</c>
/// means "not asked", which is not the same as <c>Sound = false</c>.
/// </summary>
public sealed record LaunchRequest(
    bool Kiosk,
    Sellaren.Layout.Arcade.ArcadeCell? Window,
    bool Autoplay,
    bool? Sound,
    bool? Stats,
    string? Skin,
    bool Transparent = false)
{
    /// <summary>The request a bare launch produces: nothing asked for.</summary>
    public static LaunchRequest None { get; } = new(false, null, false, null, null, null);
}
