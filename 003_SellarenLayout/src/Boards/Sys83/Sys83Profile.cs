using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Sys83;
using Sellaren.Core.Boards.Sys83.Binding;

namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// A fitment of the MW7056.1 program board, as candidates.csv records it:
/// which ROM, whether it is scrambled, which reels the step motors
/// drive, which switches are closed, and what to hold at START to set it
/// playing.
/// </summary>
public sealed record Sys83Profile
{
    public const int CurrentSchemaVersion = 1;

    public const string BoardKey = "sys83";

    /// <summary>The profile file's format version.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Which board this is for.</summary>
    public string Board { get; init; } = BoardKey;

    /// <summary>The SHA-1 of the program ROM, upper case hexadecimal. This is what the fitment is.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>
    /// Each file of the program ROM, by length in bytes, low address
    /// first. The set's SHA-1 does not encode how it was divided, so
    /// reading it any other way assembles the program wrongly.
    /// </summary>
    public IReadOnlyList<int>? ProgramFileLengths { get; init; }

    /// <summary>
    /// Whether the program bus is scrambled. Every MW7056.1 fitment seen
    /// has the scrambler PROMs fitted, and the game runs wrongly without
    /// them.
    /// </summary>
    public bool Scrambled { get; init; } = true;

    /// <summary>How many reels the game drives.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>The first reel's index.</summary>
    public int ReelIndexStart { get; init; } = 1;

    /// <summary>The last reel's index.</summary>
    public int ReelIndexEnd { get; init; } = 3;

    /// <summary>
    /// Only the low eight bits reach the board: ToConfiguration casts this and Dip2 to byte, so
    /// 0x1FF arrives as 0xFF.
    /// </summary>
    public int Dip1 { get; init; }

    public int Dip2 { get; init; }

    /// <summary>
    /// Board inputs 0-39, one bit each, set = closed, as S1 and S2 and up
    /// (MW7056.1 p16). Hex bytes separated by spaces.
    /// </summary>
    public string? Switches { get; init; }

    /// <summary>
    /// The board input to hold at START, or -1 for none.
    /// </summary>
    public int StartInput { get; init; } = -1;

    /// <summary>
    /// How the game is played unattended, with its coin inputs.
    /// </summary>
    public Sys83AutoplayProfile? Autoplay { get; init; }

    /// <summary>What win this profile makes of the game's own policy, if it asks for one.</summary>
    public int? SetPercent { get; init; }

    /// <summary>
    /// Carried through the JSON only; ToConfiguration does not read it.
    /// </summary>
    public string? Provenance { get; init; }

    /// <summary>The coin inputs, in pence, with any the switch levels do not already answer filled in.</summary>
    [JsonIgnore]
    public IReadOnlyList<(int Line, int Pence)> Coins
    {
        // Never serialized; it is rebuilt from Autoplay on every read.
        get
        {
            // Autoplay coins come first and are kept as given. With no autoplay, only the standard
            // coins are returned.
            var coins = (Autoplay?.Coins ?? []).Select(c => (c.Line, c.Pence)).ToList();
            coins.AddRange(Sys83Fitment.StandardCoins.Where(standard => coins.All(
                coin => coin.Line != standard.Item1 && coin.Pence != standard.Item2)));
            return coins;
        }
    }

    /// <summary>The switch levels, one bit per board input (MW7056.1 p16).</summary>
    /// <returns>
    /// The byte array to read the MW7056.1 switch levels from.
    /// </returns>
    public byte[] SwitchLevels()
    {
        // Five bytes hold inputs 0-39. Bytes the string leaves out stay zero (open) and parts past
        // the fifth are ignored, so "01" gives 01 00 00 00 00.
        var levels = new byte[5];
        if (Switches is not null)
        {
            var parts = Switches.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length && i < levels.Length; i++)
            {
                // Each part is read as hex with no 0x prefix. Text that is not hex throws
                // FormatException, and a value over FF throws OverflowException.
                levels[i] = byte.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
        }
        return levels;
    }

    /// <param name="initialRam">
    /// RAM to begin the power cycle in, where a sign-in is repeated (a profile's
    /// ramIn) rather than taken from the power-up clear.
    /// </param>
    /// <summary>
    /// A machine configuration for this fitment, with its ROM checked
    /// against them: a profile carried around without its ROMs is not
    /// useful.
    /// </summary>
    public Sys83Configuration ToConfiguration(IReadOnlyList<byte[]> programRoms, byte[]? initialRam = null)
    {
        var sha = Sha1(programRoms);
        // Case is ignored, so a lower-case hash in the file still matches the upper-case one that
        // Sha1 returns.
        if (!string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha}.");
        }

        return new Sys83Configuration
        {
            ProgramRom = programRoms,
            Scrambled = Scrambled,
            Reels = Reels,
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            Switches = this.SwitchLevels(),
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            SlidePence = Autoplay?.SlidePence,
            InitialRam = initialRam,
        };
    }

    /// <summary>
    /// Shared by Parse and ToJson. Names are matched case-sensitively after the camel-case policy,
    /// so a file must say "programRomSha1". Null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The program's files assembled end to end, split by the lengths the
    /// profile was recorded with. One-file profiles (and profiles saved
    /// before lengths were recorded) come back whole, which is right for a
    /// ROM that really is one file and is what their platform read anyway.
    /// </summary>
    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);

        var lengths = this.ProgramFileLengths;
        // Absent or one-entry lengths, or lengths that do not add up to the joined size, return
        // the whole array. With lengths 8192 and 8192, 16384 bytes split into two files, but 16000
        // bytes come back as one.
        if (lengths is not { Count: > 1 } || lengths.Sum() != joined.Length)
        {
            return [joined];
        }

        var files = new List<byte[]>();
        var offset = 0;
        foreach (var length in lengths)
        {
            // The range copies, so each file is its own array.
            files.Add(joined[offset..(offset + length)]);
            offset += length;
        }
        return files;
    }

    public static Sys83Profile Parse(string json)
    {
        // Deserialize returns null only for a JSON null literal; empty or malformed text throws
        // JsonException instead. A missing programRomSha1 also throws, because it is required.
        var profile = JsonSerializer.Deserialize<Sys83Profile>(json, JsonOptions)
                      ?? throw new FormatException("The profile is empty.");
        // The comparison is exact and case-sensitive. A file without "board" keeps the
        // initializer's default and passes.
        if (profile.Board != BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        }
        return profile;
    }

    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA1);
        // Files are hashed end to end in order, so the same bytes divided differently give the
        // same hash.
        foreach (var file in files)
        {
            hash.AppendData(file);
        }

        // ToHexString returns upper case, the form ProgramRomSha1 is recorded in.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// A copy of this profile with the given inputs closed beyond those the
    /// profile captured.
    /// </summary>
    /// <param name="inputs">The inputs to close.</param>
    /// <returns>The modified profile.</returns>
    public Sys83Profile WithSwitchesClosed(IEnumerable<int> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var levels = this.SwitchLevels();
        foreach (var line in inputs)
        {
            // Lines that InputSwitch gives a negative index for are passed over without error.
            var (index, bit) = Sys83Board.InputSwitch(line);
            if (index >= 0)
            {
                levels[index] |= bit;
            }
        }

        // All five bytes are written as two upper-case hex digits, so a short or absent Switches
        // string comes back at full length. Bits already set are kept.
        return this with { Switches = string.Join(" ", levels.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))) };
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
}
