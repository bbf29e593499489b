/*
 * Decodes WAV bytes into mono samples in the 16-bit range, and levels the loudness of sample
 * arrays. Load reads the whole file; Decode walks the RIFF chunks for the format and data,
 * averages each frame's channels through Sample into doubles, and passes them to Resample.
 * Resample converts to the caller's rate by linear interpolation and rounds to short.
 * NormaliseLoudness is separate and works in place on any short array.
 */
using System.Buffers.Binary;

namespace Sellaren.Core;

/// <summary>
/// WAV files as mono 16-bit samples at the rate the caller plays at: integer
/// PCM of 8 to 32 bits or 32-bit float, any number of channels (mixed down),
/// resampled by straight-line interpolation.
/// </summary>
public static class WavPcm
{
    private const ushort FormatPcm = 1;
    private const ushort FormatFloat = 3;
    private const ushort FormatExtensible = 0xFFFE;

    /// <summary>Reads a WAV file as mono samples at <paramref name="sampleRate"/>.</summary>
    /// <exception cref="InvalidDataException">The file is not a readable WAV file.</exception>
    /// <exception cref="NotSupportedException">Its sample format is not one of those above.</exception>
    public static short[] Load(string path, int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 1);
        return Decode(File.ReadAllBytes(path), sampleRate);
    }

    private static short[] Decode(ReadOnlySpan<byte> wav, int sampleRate)
    {
        // A RIFF WAVE header is 12 bytes: the RIFF tag, a size that is not checked, and the WAVE
        // tag. Chunks start after it.
        if (wav.Length < 12 || !wav[..4].SequenceEqual("RIFF"u8) || !wav.Slice(8, 4).SequenceEqual("WAVE"u8))
        {
            throw new InvalidDataException("Not a RIFF WAVE file.");
        }

        ushort format = 0, channels = 0, bits = 0;
        var rate = 0;
        ReadOnlySpan<byte> data = default;
        var haveFormat = false;
        var haveData = false;
        for (var at = 12; at + 8 <= wav.Length;)
        {
            var id = wav.Slice(at, 4);
            // A chunk's declared size is capped at what remains of the file, so a truncated last
            // chunk is read short instead of slicing past the end.
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wav[(at + 4)..]), (uint)(wav.Length - at - 8));
            var body = wav.Slice(at + 8, size);
            if (id.SequenceEqual("fmt "u8) && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                // For the extensible format, the first two bytes of the sub-format, at offset 24
                // of the body, replace the tag. An extensible PCM or float file is then handled
                // like a plain one.
                if (format == FormatExtensible && size >= 26)
                {
                    format = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
                }
                haveFormat = true;
            }
            else if (id.SequenceEqual("data"u8))
            {
                data = body;
                haveData = true;
            }
            // RIFF chunks are padded to an even length, so an odd size skips one pad byte. A later
            // fmt or data chunk replaces an earlier one.
            at += 8 + size + (size & 1);
        }

        if (!haveFormat || !haveData || channels == 0 || rate <= 0)
        {
            throw new InvalidDataException("The WAV file has no format or no data.");
        }
        if (!(format == FormatPcm && bits is 8 or 16 or 24 or 32) && !(format == FormatFloat && bits == 32))
        {
            throw new NotSupportedException($"WAV format {format} at {bits} bits is not supported.");
        }

        // E.g. 16-bit stereo gives 4-byte frames; a 10-byte data chunk holds 2 whole frames, and
        // the integer division drops its last 2 bytes.
        var frameBytes = bits / 8 * channels;
        var frames = data.Length / frameBytes;
        var mono = new double[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            double sum = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                sum += Sample(data.Slice(frame * frameBytes + channel * (bits / 8)), format, bits);
            }
            mono[frame] = sum / channels;
        }
        return Resample(mono, rate, sampleRate);
    }

    /// <summary>
    /// Levels samples in place to a target loudness (RMS, as a share of full
    /// scale), no louder than <paramref name="peakCeiling"/> of full scale at
    /// the peak and by no more than <paramref name="maxGainDb"/>.
    /// </summary>
    /// <returns>The gain applied; 1 for silence.</returns>
    public static double NormaliseLoudness(short[] pcm, double targetRms, double peakCeiling, double maxGainDb)
    {
        ArgumentNullException.ThrowIfNull(pcm);
        if (pcm.Length == 0)
        {
            return 1;
        }
        double squares = 0;
        var peak = 0;
        foreach (var sample in pcm)
        {
            squares += (double)sample * sample;
            peak = Math.Max(peak, Math.Abs((int)sample));
        }
        // RMS is measured against 32768, so a full-scale square wave gives 1.
        var rms = Math.Sqrt(squares / pcm.Length) / 32768.0;
        if (rms <= 0 || peak == 0)
        {
            return 1;
        }
        // Gain is the smallest of three limits and may be below 1. E.g. RMS 0.05 with target 0.1
        // asks for 2; a 6 dB cap allows about 1.995; a peak of 20000 with ceiling 0.9 allows about
        // 1.47, so 1.47 is used.
        var gain = Math.Min(targetRms / rms, Math.Pow(10, maxGainDb / 20));
        gain = Math.Min(gain, peakCeiling * 32767.0 / peak);
        for (var i = 0; i < pcm.Length; i++)
        {
            pcm[i] = (short)Math.Clamp(Math.Round(pcm[i] * gain), short.MinValue, short.MaxValue);
        }
        return gain;
    }

    /// <summary>
    /// Scales every encoding to about the 16-bit range. Floats are clamped to ±1 and multiplied by
    /// 32767. 8-bit is unsigned, so 128 is zero. 24-bit is shifted into the top of an int to keep
    /// its sign, then divided by 65536. 32-bit is divided by 65536.
    /// </summary>
    private static double Sample(ReadOnlySpan<byte> bytes, ushort format, ushort bits) => format == FormatFloat
        ? Math.Clamp(BinaryPrimitives.ReadSingleLittleEndian(bytes), -1f, 1f) * 32767.0
        : bits switch
        {
            8 => (bytes[0] - 128) * 256.0,
            16 => BinaryPrimitives.ReadInt16LittleEndian(bytes),
            24 => ((bytes[2] << 24) | (bytes[1] << 16) | (bytes[0] << 8)) / 65536.0,
            _ => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 65536.0,
        };

    private static short[] Resample(double[] input, int fromRate, int toRate)
    {
        if (input.Length == 0)
        {
            return [];
        }
        // Length scales with the rate ratio, with a minimum of 1; e.g. 44100 frames from 44100 Hz
        // to 22050 Hz gives 22050 samples with a step of 2. The long product avoids int overflow.
        var length = (int)Math.Max(1, (long)input.Length * toRate / fromRate);
        var output = new short[length];
        var step = (double)fromRate / toRate;
        for (var i = 0; i < length; i++)
        {
            var position = i * step;
            var index = (int)position;
            // Indices are clamped to the last input frame, so positions at the end repeat it
            // instead of reading past the array.
            var next = Math.Min(index + 1, input.Length - 1);
            var value = input[Math.Min(index, input.Length - 1)] + (input[next] - input[Math.Min(index, input.Length - 1)]) * (position - index);
            output[i] = (short)Math.Clamp(Math.Round(value), short.MinValue, short.MaxValue);
        }
        return output;
    }
}
