using System;
using System.Collections.Generic;

namespace Sellaren.Layout.Boards.Sru;

/// One SRU program's ROMs, laid end to end in an 8 K card image: up to six ROMs, each cut to its
/// first 1 K and placed at its fixed offset.
public static class SruRomCard
{
    /// <summary>
    /// Each slot is 1 K. Slots 0, 1 and 2 are contiguous, and slots 3 to 5 start at 0x1000, 0x1800
    /// and 0x1c00. The ranges 0xc00–0xfff and 0x1400–0x17ff are left zero.
    /// </summary>
    private static readonly int[] Offsets = [0, 0x400, 0x800, 0x1000, 0x1800, 0x1c00];

    /// The ROMs laid end to end, and the index g16 takes on them (3 for up to three ROMs, 4 for four,
    /// 6 for more).
    public static (byte[] Image, int Kilobytes) Build(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        var bank = new byte[0x2000];
        // ROMs past the sixth are ignored. A ROM shorter than 1 K is copied whole, and the rest of
        // its slot stays zero.
        for (var rom = 0; rom < files.Count && rom < Offsets.Length; rom++)
            files[rom].AsSpan(0, Math.Min(files[rom].Length, 0x400)).CopyTo(bank.AsSpan(Offsets[rom]));

        // For example, 5 ROMs give 6, and 2 give 3.
        int g16 = files.Count <= 3 ? 3 : files.Count == 4 ? 4 : 6;
        return (bank, g16);
    }
}
