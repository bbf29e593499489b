using System.Collections.Concurrent;
using Sellaren.Core;

namespace Sellaren.Cabinet.Sound;

/// <summary>
/// The machine's recorded sounds, decoded once a rate.
///
/// <para>The bank counts what it loaded (<see cref="LoadedCount"/>) and what
/// it could not load (<see cref="MissingCount"/>).</para>
/// </summary>
public sealed class MachineSoundBank
{
    /// <summary>The folder the audio ships in, beside the application.</summary>
    public const string FolderName = "MachineSounds";

    /// <summary>The level most cues are brought to.</summary>
    public const double DefaultTargetRms = 0.25;

    /// <summary>A coin landing in the cash box; louder than the default level.</summary>
    public const double HopperCoinTargetRms = 0.5;

    /// <summary>The meter pulse; louder than the default level.</summary>
    public const double MeterTargetRms = 0.4;

    /// <summary>
    /// Reads from the folder beside the application. Use the root overload to point elsewhere.
    /// </summary>
    public MachineSoundBank(int sampleRate)
        : this(Path.Combine(AppContext.BaseDirectory, FolderName), sampleRate)
    {
    }

    public MachineSoundBank(string root, int sampleRate)
        : this((file, target) => LoadFile(root, file, sampleRate, target))
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = root;
    }

    /// <summary>
    /// The loading is a seam: counting and naming can be checked without
    /// audio files, and production decodes the shipped files.
    /// </summary>
    public MachineSoundBank(Func<string, double, short[]?> load)
    {
        ArgumentNullException.ThrowIfNull(load);
        // Every cue goes through Load, which bumps exactly one counter, so LoadedCount plus
        // MissingCount is always nine once the constructor returns.
        CoinIn = Load(load, "Coin In.wav", DefaultTargetRms);
        CoinDropping = Load(load, "Coin Dropping.wav", DefaultTargetRms);
        CoinRejected = Load(load, "Coin Rejected.wav", DefaultTargetRms);
        HopperCoin = Load(load, "Hopper Coin.wav", HopperCoinTargetRms);
        HopperMotor = Load(load, "Hopper Motor.wav", DefaultTargetRms);
        Meter = Load(load, "Meter.wav", MeterTargetRms);
        PoundSlide = Load(load, "PoundSlide.wav", DefaultTargetRms);
        ReelSpin = Load(load, "Reel Spin.wav", DefaultTargetRms);
        TokenSlide = Load(load, "TokenSlide.wav", DefaultTargetRms);
    }

    public string Root { get; }

    /// <summary>
    /// Each cue property is null when its file did not load.
    /// </summary>
    public short[]? CoinIn { get; }

    public short[]? CoinDropping { get; }

    public short[]? CoinRejected { get; }

    public short[]? HopperCoin { get; }

    public short[]? HopperMotor { get; }

    public short[]? Meter { get; }

    public short[]? PoundSlide { get; }

    public short[]? ReelSpin { get; }

    public short[]? TokenSlide { get; }

    /// <summary>How many cues decoded.</summary>
    public int LoadedCount { get; private set; }

    /// <summary>How many did not.</summary>
    public int MissingCount { get; private set; }

    /// <summary>The shared bank for a rate, decoded at most once.</summary>
    public static MachineSoundBank ForRate(int sampleRate) =>
        Shared.GetOrAdd(sampleRate, rate =>
            new Lazy<MachineSoundBank>(() => new MachineSoundBank(rate)))
        .Value;

    /// <summary>
    /// Each rate maps to a Lazy, so concurrent first calls for one rate decode only once. GetOrAdd
    /// may build spare Lazy wrappers, but only the stored one is ever run. A Lazy whose build threw
    /// keeps rethrowing, so a failed build fails every later call for that rate.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Lazy<MachineSoundBank>> Shared = new();

    private short[]? Load(Func<string, double, short[]?> load, string file, double targetRms)
    {
        // Only null counts as missing. An empty array still counts as loaded.
        var pcm = load(file, targetRms);
        if (pcm is null)
        {
            MissingCount++;
            return pcm;
        }

        LoadedCount++;
        return pcm;
    }

    /// <summary>Decodes and levels one cue, logging the outcome either way.</summary>
    private static short[]? LoadFile(string root, string file, int sampleRate, double targetRms)
    {
        try
        {
            var pcm = WavPcm.Load(Path.Combine(root, file), sampleRate);

            // Level per cue, by measurement rather than by the file's own level.
            var gain = WavPcm.NormaliseLoudness(pcm, targetRms, 0.98, 24d);
            MachineSoundProbe.Log($"bank: loaded '{file}' ({pcm.Length} samples at {sampleRate} Hz, gain x{gain:F2})");
            return pcm;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // Only the listed exceptions become a missing cue. Any other exception escapes the
            // constructor.
            MachineSoundProbe.Log($"bank: FAILED '{file}': {ex.Message}");
            return null;
        }
    }
}
