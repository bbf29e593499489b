using System.Globalization;
using Sellaren.Layout.Arcade;

namespace Sellaren.WinUI;

/// <summary>Builds the argument vector an arcade hands each machine's own process.</summary>
internal static class ArcadeChildArguments
{
    /// <summary>
    /// The arguments that open <paramref name="machine"/> in <paramref name="cell"/>, as
    /// <see cref="LaunchArguments.Parse"/> reads them back: the layout, its cell, then the launch's
    /// sound, stats, George, transparency and photo skin.
    /// </summary>
    public static IReadOnlyList<string> For(ArcadeCandidate machine, ArcadeCell cell, ArcadeLaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(options);
        var args = new List<string>
        {
            machine.BundlePath,
            LaunchArguments.WindowFlag,
            string.Create(CultureInfo.InvariantCulture, $"{cell.X},{cell.Y},{cell.Width}x{cell.Height}"),
            LaunchArguments.SoundFlag, options.Sound ? "on" : "off",
            LaunchArguments.StatsFlag, options.IncludeStats ? "on" : "off",
        };
        if (options.StartGeorge) args.Add(LaunchArguments.AutoplayFlag);
        if (options.Transparent) args.Add(LaunchArguments.TransparentFlag);
        // A machine without a photo skin opens on its own skin even when the launch asks for DX.
        if (options.ForcePhotoSkin && machine.PhotoSkinId is { } skin)
        {
            args.Add(LaunchArguments.SkinFlag);
            args.Add(skin);
        }
        return args;
    }
}
