/*
 * Kiosk mode answers key 80 only with Control held, answers a bare Escape, and ignores key 80
 * alone.
 */
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.WinUI;

public class KioskChordsTests
{
    [Fact]
    public void KioskAnswersItsOwnChordsOnly()
    {
        Assert.True(KioskChords.IsLive(80, KioskChords.Control));
        Assert.True(KioskChords.IsLive(27, 0));
        Assert.False(KioskChords.IsLive(80, 0));
    }
}
