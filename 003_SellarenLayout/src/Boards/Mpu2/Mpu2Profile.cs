using Sellaren.Core.Boards.Mpu2;

namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>The profile for a specific MPU2 game instance, keyed by the SHA-1
/// of its program ROM and stored as JSON.</summary>
public sealed record Mpu2Profile
{
    public const int CurrentSchemaVersion = 1;

    public const string BoardKey = "mpu2";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = BoardKey;

    /// <summary>The SHA-1 of the program ROM - every file, hashed in
    /// order.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>File sizes for splitting a joined ROM; see
    /// <see cref="SplitProgram"/>.</summary>
    public IReadOnlyList<int>? ProgramFileLengths { get; init; }

    /// <summary>How many reels this cabinet has.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>Each reel opto: its window, step count and polarity.</summary>
    public IReadOnlyList<Mpu2ReelProfile>? ReelOptos { get; init; }

    public IReadOnlyList<int>? ReelPositions { get; init; }

    public int LampRelayTriac { get; init; } = 2;

    /// <summary>The resting switch matrix: four level bytes as hex pairs,
    /// optionally separated by spaces.</summary>
    public string? Switches { get; init; }

    public IReadOnlyList<Mpu2CoinProfile>? Coins { get; init; }

    public IReadOnlyList<int>? SlidePence { get; init; }

    public IReadOnlyList<Mpu2TriacMeter>? TriacMeters { get; init; }

    public int StartInput { get; init; } = -1;

    public Mpu2AutoplayProfile? Autoplay { get; init; }

    public int? SetPercent { get; init; }

    public string? Provenance { get; init; }

    /// <summary>
    /// Null properties are left out of the written JSON, and reading them back restores the
    /// defaults.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static Mpu2Profile Parse(string json)
    {
        // JSON of null deserializes to null, which is turned into a FormatException here.
        var profile = System.Text.Json.JsonSerializer.Deserialize<Mpu2Profile>(json, JsonOptions)
            ?? throw new System.FormatException("The profile is empty.");
        // Board defaults to BoardKey, so JSON without a board field passes. Only an explicit other
        // board is rejected.
        if (profile.Board != BoardKey)
        {
            throw new System.FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        }

        return profile;
    }

    /// <summary>SHA-1 over the program ROM's files in order, as upper-case
    /// hex.</summary>
    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        System.ArgumentNullException.ThrowIfNull(files);
        using var sha1 = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA1);
        foreach (var file in files)
        {
            sha1.AppendData(file);
        }

        // Upper-case hex output; ToConfiguration compares ignoring case, so a lower-case hash in
        // JSON still matches.
        return System.Convert.ToHexString(sha1.GetHashAndReset());
    }

    /// <summary>A copy with the given inputs' switches closed in the resting
    /// matrix.</summary>
    public Mpu2Profile WithSwitchesClosed(IEnumerable<int> inputs)
    {
        System.ArgumentNullException.ThrowIfNull(inputs);
        var levels = SwitchLevels();
        foreach (var input in inputs)
        {
            var (block, mask) = Mpu2Board.InputSwitch(input);
            // Inputs with a negative block have no switch and leave the matrix unchanged.
            if (block >= 0)
            {
                levels[block] |= mask;
            }
        }

        // Switches is always rewritten as four space-separated pairs. Closing mask 0x04 in block 1
        // of "00 00 00 00" gives "00 04 00 00".
        return this with
        {
            Switches = string.Join(" ", System.Linq.Enumerable.Select(levels,
                b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture))),
        };
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, JsonOptions);

    public byte[] SwitchLevels()
    {
        // Bytes beyond what is given stay zero.
        var levels = new byte[4];
        var hex = Switches;
        if (!string.IsNullOrEmpty(hex))
        {
            // Spaces are stripped first; any other separator, an odd digit count or a non-hex
            // character makes FromHexString throw FormatException. Bytes past the fourth are
            // dropped.
            var given = System.Convert.FromHexString(hex.Replace(" ", string.Empty, System.StringComparison.Ordinal));
            System.Array.Copy(given, levels, System.Math.Min(given.Length, levels.Length));
        }

        return levels;
    }

    /// <summary>The coin lines this profile notes, as <c>(line, pence)</c>;
    /// lines outside the four-line board and non-positive pence are
    /// ignored.</summary>
    public IReadOnlyList<(int Line, int Pence)> CoinLines() => [.. (Coins ?? [])
        .Where(c => c.Line is >= 0 and < 4 && c.Pence > 0)
        .Select(c => (c.Line, c.Pence))];

    /// <summary>Splits a joined program ROM into its files, per
    /// ProgramFileLengths; absent lengths, the whole.</summary>
    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        System.ArgumentNullException.ThrowIfNull(joined);
        var lengths = ProgramFileLengths;
        if (lengths is not { Count: > 0 })
        {
            // With no lengths the image is one file, so its hash is taken over the whole image.
            return [joined];
        }

        // The lengths must account for every byte, and none may be zero or negative. For example,
        // [16384, 16384] needs a 32768-byte image.
        if (System.Linq.Enumerable.Sum(lengths) != joined.Length
            || System.Linq.Enumerable.Any(lengths, l => l <= 0))
        {
            throw new System.IO.InvalidDataException(
                $"The game ROM ({joined.Length} bytes) is not the {lengths.Count} program ROM files the profile lists.");
        }

        var files = new System.Collections.Generic.List<byte[]>();
        var offset = 0;
        foreach (var length in lengths)
        {
            files.Add(joined.AsSpan(offset, length).ToArray());
            offset += length;
        }

        return files;
    }

    public Mpu2Configuration ToConfiguration(IReadOnlyList<byte[]> programRoms, byte[]? initialRam = null)
    {
        // Hash check comes first, so settings are never turned into a setup for a different ROM.
        var hash = Sha1(programRoms);
        if (!string.Equals(hash, ProgramRomSha1, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {hash}.");
        }

        return new Mpu2Configuration
        {
            ProgramRom = programRoms,
            Reels = Reels,
            ReelOptoWindows = ReelOptos is { } r ? [.. r.Select(x => (x.Start, x.End))] : null,
            ReelSteps = ReelOptos is { } s ? [.. s.Select(x => x.Steps)] : null,
            ReelOptoInverted = ReelOptos is { } i ? [.. i.Select(x => x.Inverted)] : null,
            ReelPositions = ReelPositions,
            LampRelayTriac = LampRelayTriac,
            Switches = SwitchLevels(),
            Coins = CoinLines(),
            SlidePence = SlidePence,
            TriacMeters = TriacMeters is { } meters
                ? [.. meters.Where(m => m.Triac is >= 0 and < 14).Select(m => (m.Triac, m.UnitsIn, m.UnitsOut))]
                : null,
            InitialRam = initialRam,
        };
    }
}
