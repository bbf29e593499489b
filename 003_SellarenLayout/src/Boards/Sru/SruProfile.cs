using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Sru;
using Sellaren.Core.Buttons;
using Sellaren.Core.Cpu.Tms99xx;

namespace Sellaren.Layout.Boards.Sru;

/// <summary>
/// One game set's configuration: the wiring its ROMs are built for, the card rebuilt from the
/// files, the reel and switch layout, the coins and autoplay read out of them.
/// </summary>
/// <remarks>Everything here is this setup's own: which game runs, and how the machine is wired.</remarks>
public sealed record SruProfile
{
    /// <summary>The format version this writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Parse and ToJson share these options, so written JSON reads back: camelCase names, with null
    /// members left out on write.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Which format this is.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The board family this describes; only S-Type reads it.</summary>
    public string Board { get; init; } = "sru";

    /// <summary>The SHA-1 of the program ROMs.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The card's size in kilobytes.</summary>
    public int CardKilobytes { get; init; } = 3;

    /// <summary>Where each group of lines lands.</summary>
    public SruOutputMap Outputs { get; init; } = new();

    /// <summary>How many reels there are.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>The switch bytes as hex.</summary>
    public string? Switches { get; init; }

    /// <summary>The coin inputs this set takes.</summary>
    public IReadOnlyList<int>? CoinInputs { get; init; }

    /// <summary>The cabinet input Start is on.</summary>
    public int StartInput { get; init; } = -1;

    /// <summary>The settings of an automatic player.</summary>
    public SruAutoplayProfile? Autoplay { get; init; }

    /// <summary>The return percentage a set's reel strips were cut for.</summary>
    public int? SetPercent { get; init; }

    /// <summary>Where this came from.</summary>
    public string Provenance { get; init; } = string.Empty;

    /// <summary>Parses a profile, raising <see cref="FormatException"/> when it is no good.</summary>
    public static SruProfile Parse(string json)
    {
        // The JSON literal null deserializes to null, which is reported as an empty profile.
        SruProfile profile = JsonSerializer.Deserialize<SruProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // The comparison is ordinal and case-sensitive, so "SRU" is rejected. SchemaVersion is not
        // checked.
        if (profile.Board != "sru")
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not sru.");
        }

        return profile;
    }

    /// <summary>The SHA-1 of a set of program ROMs, in the order the machine reads them.</summary>
    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Files are hashed as one concatenated stream in list order, so reordering them changes
        // the hash. The result is uppercase hex.
        return Convert.ToHexString(SHA1.HashData(files.SelectMany(f => f).ToArray()));
    }

    /// <summary>This profile as JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The coins this set takes, known or written here.</summary>
    public IReadOnlyList<(int Input, int Pence)> Coins()
    {
        // Coin values come from the known game first, then autoplay, else none.
        IReadOnlyList<SruCoinProfile> known = SruKnownGames.Find(ProgramRomSha1)?.Coins
            ?? Autoplay?.Coins
            ?? Array.Empty<SruCoinProfile>();
        // CoinInputs, when set, picks which inputs appear and in what order. Otherwise every known
        // coin input is used.
        IReadOnlyList<int> inputs = CoinInputs ?? [.. known.Select(c => c.Input)];
        // Inputs without a positive known value are dropped. For example, inputs [3, 7] with only
        // 3 known at 10p give [(3, 10)].
        return [.. inputs.Select(input => (input, known.FirstOrDefault(c => c.Input == input)?.Pence ?? 0))
            .Where(c => c.Item2 > 0)];
    }

    /// <summary>This profile as a configuration the core builds a board from.</summary>
    public SruConfiguration ToConfiguration(
        IReadOnlyList<byte[]> files,
        byte[]? initialRam = null,
        Tms99xxTiming timing = Tms99xxTiming.Slow)
    {
        string sha1 = Sha1(files);
        // Case is ignored because a hand-written hash may be lowercase while Sha1 returns
        // uppercase.
        if (!string.Equals(sha1, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha1}.");
        }

        // The board always gets exactly 3 switch bytes. Shorter hex is zero-padded and longer hex
        // is cut: "12 34" gives 12 34 00. Odd-length or non-hex text throws FormatException.
        byte[] switches = new byte[3];
        if (Switches is { Length: > 0 } hex)
        {
            byte[] given = Convert.FromHexString(hex.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(given, switches, Math.Min(given.Length, switches.Length));
        }

        return new SruConfiguration
        {
            ProgramImage = SruRomCard.Build(files).Image,
            CardKilobytes = CardKilobytes,
            Outputs = Outputs,
            Reels = Reels,
            Switches = switches,
            Coins = Coins(),
            InitialRam = initialRam,
            CpuTiming = timing,
        };
    }
}
