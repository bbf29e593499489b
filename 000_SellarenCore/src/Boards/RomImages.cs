namespace Sellaren.Core.Boards;

/// <summary>How the boards' ROM files make one program image.</summary>
public static class RomImages
{
    /// <summary>The files one after another.</summary>
    public static byte[] Join(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        return [.. files.SelectMany(f => f)];
    }

    /// <summary>
    /// A 16-bit image from its even and odd byte ROMs: byte <c>2n</c> from the even ROM, byte
    /// <c>2n + 1</c> from the odd. A shorter ROM leaves the rest of its lane zero.
    /// </summary>
    public static byte[] Interleave(byte[] even, byte[] odd)
    {
        ArgumentNullException.ThrowIfNull(even);
        ArgumentNullException.ThrowIfNull(odd);
        var image = new byte[2 * Math.Max(even.Length, odd.Length)];
        for (var i = 0; i < even.Length; i++) image[2 * i] = even[i];
        for (var i = 0; i < odd.Length; i++) image[2 * i + 1] = odd[i];
        return image;
    }

    /// <summary>Files taken in even/odd pairs, each pair interleaved, the pairs one after another; a lone last file stands as it is.</summary>
    public static byte[] InterleavePairs(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (files.Count == 1) return (byte[])files[0].Clone();
        var parts = new List<byte[]>();
        for (var i = 0; i < files.Count; i += 2)
            parts.Add(i + 1 < files.Count ? Interleave(files[i], files[i + 1]) : files[i]);
        return Join(parts);
    }
}
