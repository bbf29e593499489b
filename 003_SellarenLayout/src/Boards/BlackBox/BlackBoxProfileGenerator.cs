using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.BlackBox;

/// <summary>Builds the first profile for a game by looking at its program and its .gam. The result is
/// a draft: what it cannot read from the set it fills with the board's usual values.</summary>
public static class BlackBoxProfileGenerator
{
    /// <summary>Draft a profile for a program: the orientation the image reset-vectors under, the
    /// reels its .gam declares, and two payout slides on triacs 6 and 7.</summary>
    public static BlackBoxProfile Generate(byte[] program, GamFile? gam)
    {
        ArgumentNullException.ThrowIfNull(program);
        // With no .gam or no REEL lines this is 0, which falls back to 3 reels below. More than
        // four REEL lines are capped at 4.
        int reels = gam?.Values("REEL").Count ?? 0;
        return new BlackBoxProfile
        {
            ProgramRomSha1 = BlackBoxProfile.Sha1(program),
            Reversed = BlackBoxRom.ShouldReverse(program),

            Reels = reels > 0 ? Math.Min(reels, 4) : 3,
            Payouts = [
                new(6, 10),
                new(7, 10),
            ],
            Provenance = "drafted: file order from the reset vector, reels from the .gam's REEL lines, "
                + "payout slides on triacs 6 and 7 after SelriDor (unconfirmed)",
        };
    }
}
