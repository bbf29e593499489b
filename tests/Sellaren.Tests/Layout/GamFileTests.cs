/*
 * Parses a GAM text file given as Latin-1 bytes and checks each field the parser reads from it.
 */
using System.Text;
using Sellaren.Layout.Import;
using Xunit;

namespace Sellaren.Tests.Layout;

public class GamFileTests
{
    [Fact]
    public void ReadsTheProgramItsSoundsLayoutAndReelPositionsFromLatin1Text()
    {
        var text = "System MPU4\r\nROM game.p1\r\nSound {a.snd, b.snd}\r\nLayout game.fml\r\nGame Cash \u00A35 Bank\r\nREEL 1 12\r\nREEL 3 7\r\nREEL 0 9\r\n";
        var gam = GamFile.Parse(Encoding.Latin1.GetBytes(text));

        Assert.Equal("MPU4", gam.System);
        Assert.Equal("game.p1", gam.Rom);
        Assert.Equal(["a.snd", "b.snd"], gam.Sounds);
        Assert.Equal("game.fml", gam.Layout);
        // The £ survives because the text was encoded as Latin-1.
        Assert.Equal("Cash £5 Bank", gam.Game);
        // REEL numbers count from 1 and are stored from 0, so REEL 1 and REEL 3 map to 0 and 2
        // while REEL 0 is dropped.
        Assert.Equal(new Dictionary<int, int> { [0] = 12, [2] = 7 }, gam.ReelPositions);
    }
}
