using Sellaren.Core.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Layout.Boards.Mpu4Plasma;

/// <summary>
/// Turns an MPU4 Plasma set's programs into its profile: the MPU4 profile of the
/// machine program, with the plasma card's program hash added and the profile
/// saying where one ends and the other begins.
/// </summary>
public static class Mpu4PlasmaProfileGenerator
{
    /// <summary>Generates the profile for an MPU4 program and its plasma card program.</summary>
    /// <param name="firmware">The MPU4 program.</param>
    /// <param name="plasmaImage">The plasma card's program, its two SLAVEROM lines joined.</param>
    /// <param name="chr">The character ROM; <c>null</c> where there is none.</param>
    public static Mpu4PlasmaProfile Generate(byte[] firmware, byte[] plasmaImage, byte[]? chr, string gam)
    {
        ArgumentNullException.ThrowIfNull(firmware);
        ArgumentNullException.ThrowIfNull(plasmaImage);
        var mpu4 = Mpu4ProfileGenerator.Generate(firmware, chr, gam);
        // The size is written with digit grouping for the current culture, for example "65,536
        // bytes" in English.
        var provenance = $"{mpu4.Provenance}; plasma card program {plasmaImage.Length:N0} bytes from the two SLAVEROM lines, even then odd";
        return new Mpu4PlasmaProfile
        {
            Mpu4 = mpu4 with { Provenance = provenance },
            PlasmaRomSha1 = Mpu4Profile.Sha1(plasmaImage),
            FirmwareBytes = firmware.Length,
        };
    }

    /// <summary>Whether the program's reel writers show the first of the pair and not the second.</summary>
    public static bool DrivesThreeReels(byte[] firmware) =>
        Mpu4ProfileGenerator.ReelWriters(firmware) is (true, false);
}
