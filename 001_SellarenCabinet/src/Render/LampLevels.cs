using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// How lit a lamp element reads in a frame - 0 off, 1 partly lit, 2 fully lit - and how strongly
/// a painter shows each level.
/// </summary>
internal static class LampLevels
{
    /// <summary>A partly lit lamp shows its lit face at this strength.</summary>
    private const float DimOpacity = 0.42f;

    /// <summary>The strength a lamp's face is laid down at: full when off (its off face) or fully
    /// lit, <see cref="DimOpacity"/> when partly lit.</summary>
    public static float Opacity(int level) => level == 1 ? DimOpacity : 1f;

    /// <summary>
    /// The lamp's own level, or - through its chaser, stepped in emulated time - off or fully lit.
    /// </summary>
    public static int Level(LampElement lamp, CabinetFrame frame) => lamp.Chaser is { } chaser
        ? chaser.IsLitAt(frame.EmulatedUs / 1000d) ? 2 : 0
        : frame.LampLevel(lamp.Lamp);

    /// <summary>
    /// Which alternative a multi-state lamp shows: while its own level is off and it has no
    /// chaser, the first lit extra lamp in list order, with that lamp's level; otherwise its own
    /// level and -1.
    /// </summary>
    public static (int Level, int Light) Lights(LampElement lamp, CabinetFrame frame)
    {
        var own = Level(lamp, frame);
        if (own >= 1 || lamp.Chaser is not null || lamp.ExtraLamps is not { Count: > 0 } extras)
        {
            return (own, -1);
        }

        for (var i = 0; i < extras.Count; i++)
        {
            var level = frame.LampLevel(extras[i].Lamp);
            if (level >= 1)
            {
                return (level, i);
            }
        }

        return (0, -1);
    }
}
