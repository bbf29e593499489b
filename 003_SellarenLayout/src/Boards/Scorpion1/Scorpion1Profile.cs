using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Scorpion1;

namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>The profile for a specific Scorpion 1 game, keyed by the SHA-1 of its program ROM and stored as JSON.</summary>
public sealed record Scorpion1Profile
{
    public const int CurrentSchemaVersion = 1;

    public const string BoardKey = "scorpion1";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = BoardKey;

    /// <summary>The SHA-1 of the program ROM - every file, hashed in order.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>File sizes for splitting a joined ROM; see <see cref="SplitProgram"/>.</summary>
    public IReadOnlyList<int>? ProgramFileLengths { get; init; }

    /// <summary>How many reels this cabinet has.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>The first and last reel steps the index optos see.</summary>
    public int ReelIndexStart { get; init; } = 1;
    public int ReelIndexEnd { get; init; } = 3;

    /// <summary>The resting switch matrix: eight level bytes as hex pairs, optionally separated by spaces.</summary>
    public string? Switches { get; init; }

    /// <summary>The switch strobe the coin lines are read on, or -1 where they are not on the matrix.</summary>
    public int CoinStrobe { get; init; } = 3;

    /// <summary>The start button's input, or -1 to take the autoplay's.</summary>
    public int StartInput { get; init; } = -1;

    public Scorpion1AutoplayProfile? Autoplay { get; init; }

    public int? SetPercent { get; init; }

    public string? Provenance { get; init; }

    /// <summary>
    /// The coins this profile notes, as <c>(line, pence)</c>: the autoplay's, or the board's stock
    /// coins where it names none.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<(int Line, int Pence)> Coins => Autoplay?.Coins is { Count: > 0 } coins
        ? [.. coins.Select(c => (c.Line, c.Pence))]
        : Sellaren.Core.Boards.Scorpion1.Binding.Scorpion1Fitment.StandardCoins;

    /// <summary>Null properties are left out of the written JSON, and reading them back restores the defaults.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Parses a profile, refusing one another board wrote.</summary>
    public static Scorpion1Profile Parse(string json)
    {
        var profile = JsonSerializer.Deserialize<Scorpion1Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // A file without a board field keeps the default and passes; only an explicit other board
        // is refused.
        if (profile.Board != BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        return profile;
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>SHA-1 over the program ROM's files in order, as upper-case hex.</summary>
    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        using var sha1 = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA1);
        foreach (var file in files) sha1.AppendData(file);
        return Convert.ToHexString(sha1.GetHashAndReset());
    }

    /// <summary>Splits a joined program ROM into its files, per ProgramFileLengths; absent lengths, the whole.</summary>
    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);
        if (ProgramFileLengths is not { Count: > 0 } lengths) return [joined];
        // The lengths must account for every byte, and none may be zero or negative.
        if (lengths.Sum() != joined.Length || lengths.Any(l => l <= 0))
            throw new InvalidDataException(
                $"The game ROM ({joined.Length} bytes) is not the {lengths.Count} program ROM files the profile lists.");
        var files = new List<byte[]>();
        var offset = 0;
        foreach (var length in lengths)
        {
            files.Add(joined.AsSpan(offset, length).ToArray());
            offset += length;
        }
        return files;
    }

    /// <summary>The resting switch levels: eight bytes, those the hex leaves out zero.</summary>
    public byte[] SwitchLevels()
    {
        var levels = new byte[8];
        if (!string.IsNullOrEmpty(Switches))
        {
            // Spaces are stripped first; any other separator or a non-hex character throws.
            var given = Convert.FromHexString(Switches.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(given, levels, Math.Min(given.Length, levels.Length));
        }
        return levels;
    }

    /// <summary>A copy with the given inputs' switches closed in the resting matrix.</summary>
    public Scorpion1Profile WithSwitchesClosed(IEnumerable<int> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var levels = SwitchLevels();
        foreach (var input in inputs)
        {
            var (strobe, mask) = Scorpion1Board.InputSwitch(input);
            // An input the board lacks leaves the matrix unchanged.
            if (strobe >= 0 && strobe < levels.Length) levels[strobe] |= mask;
        }
        return this with { Switches = string.Join(" ", levels.Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture))) };
    }

    /// <summary>The board configuration for this set; throws when the program is another ROM.</summary>
    public Scorpion1Configuration ToConfiguration(IReadOnlyList<byte[]> programRoms, byte[]? soundRom = null, byte[]? initialRam = null)
    {
        // The hash is checked first, so a profile never configures a program it was not made for.
        var hash = Sha1(programRoms);
        if (!string.Equals(hash, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {hash}.");
        return new Scorpion1Configuration
        {
            ProgramRom = programRoms,
            SoundRom = soundRom,
            Reels = Reels,
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            SlidePence = Autoplay?.SlidePence,
            Coins = Coins,
            CoinStrobe = CoinStrobe,
            Switches = SwitchLevels(),
            InitialRam = initialRam,
        };
    }
}
