namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// The Astrocade-family program ROM as the board sees it. A single file is the
/// image itself. Several files are interleaved: each file's even bytes go to
/// every other byte from the start of the image, its odd bytes to the same
/// places past the first file's length, and a file of odd position starts one
/// byte later than a file of even position.
/// </summary>
public static class AstraRom
{
    /// <summary>
    /// The files in order; interleaved word-wise when there are several, so file
    /// 0 keeps the low bytes whatever the sizes, and a single file is itself.
    /// </summary>
    public static byte[] Build(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (files.Count == 0)
        {
            throw new ArgumentException("There is no program ROM.", nameof(files));
        }

        // A single file is returned as the same array, not a copy, so callers share it.
        if (files.Count == 1)
        {
            return files[0];
        }

        int boundary = files[0].Length;
        int size = 0;
        for (int k = 0; k < files.Count; k++)
        {
            int words = files[k].Length / 2;
            if (words > 0)
            {
                // The last byte file k writes is boundary + 2*words - 2 + (k & 1). For example,
                // two 4-byte files give boundary 4 and size max(7, 8) = 8.
                size = Math.Max(size, boundary + (2 * words) - 1 + (k & 1));
            }
        }

        var image = new byte[size];
        for (int k = 0; k < files.Count; k++)
        {
            byte[] bytes = files[k];
            int half = k & 1;
            // A trailing odd byte is dropped, and a file shorter than two bytes writes nothing.
            for (int index = 0; index + 1 < bytes.Length; index += 2, half += 2)
            {
                image[half] = bytes[index];
                image[boundary + half] = bytes[index + 1];
            }
        }

        return image;
    }
}
