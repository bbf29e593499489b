using System.Buffers.Binary;

namespace Sellaren.Core.Boards.Pluto6.Audio;

/// <summary>What a sound export wrote.</summary>
public sealed record SoundExportResult(int WrittenCount, IReadOnlyList<string> Written);

/// <summary>Writes a board's sounds, as its card carries them, out as WAV files.</summary>
public static class SoundExport
{
    /// <summary>
    /// Writes every sound on the card at <paramref name="cardRoot"/> into <paramref name="target"/>:
    /// a WAV file as it is, and a raw 16-bit mono sample (<c>.pcm</c> or <c>.raw</c>) as a WAV at
    /// <paramref name="sampleRateHz"/>. Each file keeps its name; one from a subfolder takes the
    /// folder's name before it.
    /// </summary>
    public static SoundExportResult Run(string cardRoot, string target, int sampleRateHz)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cardRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRateHz);
        Directory.CreateDirectory(target);
        var written = new List<string>();
        foreach (var file in Directory.EnumerateFiles(cardRoot, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            if (extension is not (".wav" or ".pcm" or ".raw"))
            {
                continue;
            }

            var name = Path.ChangeExtension(Path.GetRelativePath(cardRoot, file).Replace('/', '_').Replace('\\', '_'), ".wav");
            var output = Path.Combine(target, name);
            if (extension == ".wav")
            {
                File.Copy(file, output, overwrite: true);
            }
            else
            {
                File.WriteAllBytes(output, Wave(File.ReadAllBytes(file), sampleRateHz));
            }

            written.Add(output);
        }

        return new SoundExportResult(written.Count, written);
    }

    /// <summary>A 16-bit mono PCM WAV file around <paramref name="samples"/>.</summary>
    private static byte[] Wave(byte[] samples, int sampleRateHz)
    {
        var data = samples.Length & ~1;
        var wave = new byte[44 + data];
        "RIFF"u8.CopyTo(wave);
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(4), 36 + data);
        "WAVEfmt "u8.CopyTo(wave.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(24), sampleRateHz);
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(28), sampleRateHz * 2);
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(wave.AsSpan(34), 16);
        "data"u8.CopyTo(wave.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(wave.AsSpan(40), data);
        samples.AsSpan(0, data).CopyTo(wave.AsSpan(44));
        return wave;
    }
}
