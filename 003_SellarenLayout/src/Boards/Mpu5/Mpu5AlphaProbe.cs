using System.Collections.Immutable;
using Sellaren.Core.Boards.Mpu5;

namespace Sellaren.Layout.Boards.Mpu5;

internal static class Mpu5AlphaProbe
{
    private const double Seconds = 4;
    private static readonly string[] Forwards = ["RESET", "ALARM", "INITIALISING", "PLAY"];
    private static readonly string[] Backwards = ["TESER", "MRALA", "GNISILAITINI", "YALP"];

    // Whether the alpha display reads forwards: run the board for a few seconds and look for
    // a known word either way round. Null when neither shows.
    public static bool? SendsForwards(Mpu5Configuration config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Starts cold with position 0 leftmost, so the probe sees the raw order the program sends.
        var board = new Mpu5Board(config with { InitialRam = null, AlphaPosition0Leftmost = true, SecMeters = null });
        // Cycles per second times Seconds: 4 × 16,515,072 = 66,060,288 cycles.
        var idle = (long)(Seconds * 16_515_072);
        while (board.Cycles < idle)
        {
            // Steps of idle / 200 (330,301 cycles), so the text is checked about 200 times.
            board.Run(idle / 200);
            var alpha = board.Mux5.Alpha.Text;
            // Reversed words are checked first, so a display showing both counts as backwards.
            if (Backwards.Any((w) => alpha.Contains(w, StringComparison.Ordinal)))
            {
                return false;
            }
            if (Forwards.Any((w) => alpha.Contains(w, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return null;
    }
}
