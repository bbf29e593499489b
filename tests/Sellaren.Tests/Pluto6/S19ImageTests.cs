/*
 * Tests `S19Image` parsing of Motorola S-records. The `Record` helper builds well-formed lines,
 * which the other Pluto 6 tests also use. The tests show that records are laid into one memory
 * image with gaps filled by 0xFF, and that the header, base address and entry point are read. They
 * show that the SHA-256 digest depends only on the memory, not on how it was cut into records, and
 * that malformed lines or counts are refused with the line number.
 */
using System.Security.Cryptography;
using Sellaren.Core.Boards.Pluto6.Memory;
using Xunit;

namespace Sellaren.Tests.Pluto6;

public class S19ImageTests
{
    /// <summary>One S-record of <paramref name="type"/>, its count and checksum worked out.</summary>
    internal static string Record(char type, uint address, params byte[] data)
    {
        // The address width follows the record type: 2 bytes for S0, S1, S5 and S9; 3 for S2, S6
        // and S8; otherwise 4.
        var width = type switch { '1' or '5' or '9' or '0' => 2, '2' or '6' or '8' => 3, _ => 4 };
        // The count byte covers the address, the data and the trailing checksum byte.
        var bytes = new List<byte> { (byte)(width + data.Length + 1) };
        // Address bytes go most significant first.
        for (var shift = (width - 1) * 8; shift >= 0; shift -= 8) bytes.Add((byte)(address >> shift));
        bytes.AddRange(data);
        // The checksum is the low byte of the ones' complement of the sum of the count, address
        // and data bytes.
        bytes.Add((byte)~bytes.Sum(b => b));
        return "S" + type + Convert.ToHexString(bytes.ToArray());
    }

    [Fact]
    public void RecordsLayDownMemoryWithErasedGapsAndTheDigestFollowsTheMemory()
    {
        string[] lines =
        [
            Record('0', 0, "GAME"u8.ToArray()),
            Record('3', 0x1000, 0x4E, 0x71),
            "",
            Record('3', 0x1004, 0xAA),
            Record('5', 2),
            Record('7', 0x1000),
        ];
        var image = S19Image.Parse(lines);

        Assert.Equal(0x1000u, image.BaseAddress);
        // The blank line is skipped, and the two unwritten bytes between 0x1002 and 0x1003 read as
        // 0xFF.
        Assert.Equal(new byte[] { 0x4E, 0x71, 0xFF, 0xFF, 0xAA }, image.Data);
        Assert.Equal(0x1000u, image.EntryPoint);
        Assert.Equal("GAME", image.Header);
        // The digest is the lower-case hex SHA-256 of the laid-down data.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(image.Data)), image.Sha256);

        // The same memory cut into other records, with 24-bit addresses, files under the same digest.
        var recut = S19Image.Parse([Record('2', 0x1000, 0x4E), Record('2', 0x1001, 0x71, 0xFF, 0xFF, 0xAA)]);
        Assert.Equal(image.Sha256, recut.Sha256);
    }

    [Theory]
    [InlineData("S10510004E71FF", "checksum")]
    [InlineData("S10610004E713B", "carries")]
    [InlineData("S1051000ZZ713B", "not hex")]
    [InlineData("X10510004E713B", "not an S-record")]
    [InlineData("S40510004E713B", "unknown record type")]
    public void AMalformedRecordIsRefusedByLine(string line, string complaint)
    {
        var error = Assert.Throws<InvalidDataException>(() => S19Image.Parse([Record('1', 0x0FFE, 0x00), line]));
        Assert.Contains("Line 2", error.Message);
        Assert.Contains(complaint, error.Message);
    }

    [Fact]
    public void ACountThatDisagreesOrNoDataAtAllIsRefused()
    {
        // The S5 record claims 3 data records while only one was given.
        Assert.Contains("count record", Assert.Throws<InvalidDataException>(
            () => S19Image.Parse([Record('1', 0, 1), Record('5', 3)])).Message);
        // A header and a terminator with no data record are refused.
        Assert.Throws<InvalidDataException>(() => S19Image.Parse([Record('0', 0), Record('9', 0)]));
    }
}
