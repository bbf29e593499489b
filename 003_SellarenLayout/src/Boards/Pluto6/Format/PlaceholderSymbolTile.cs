using System.Security.Cryptography;
using System.Text;
using Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// The picture a reel symbol with no artwork of its own is drawn with: a plain framed tile whose
/// colour comes from the symbol's name, so each named symbol keeps one colour everywhere.
/// </summary>
public static class PlaceholderSymbolTile
{
    /// <summary>The tile for the symbol <paramref name="name"/>, as PNG bytes.</summary>
    public static byte[] Render(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The hue is read from the name's hash, case aside, so "Bell" and "BELL" share a tile.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name.Trim().ToUpperInvariant()));
        double hue = (hash[0] | hash[1] << 8) % 360;
        return PlaceholderReelArt.FramedTile(PlaceholderReelArt.FromHsv(hue, 0.6, 0.8), PlaceholderReelArt.FromHsv(hue, 0.8, 0.4));
    }
}
