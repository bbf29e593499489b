using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Mps2;
using Sellaren.Core.Cpu.Tms99xx;

namespace Sellaren.Layout.Boards.Mps2;

/// <summary>A recognised MPS2 machine's shape: reels, inputs (switches, hopper, coins) and money.</summary>
public sealed record Mps2Profile
{
    /// <summary>The current profile format's version.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// One shared options instance. camelCase matches the JSON property names, and nulls are
    /// skipped on write, so an omitted optional setting stays omitted after a round trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The MPS profile format.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Always "mps2".</summary>
    public string Board { get; init; } = "mps2";

    /// <summary>The program ROM image's SHA-1.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>How many reels.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>Each reel's steps around; zero-filled, or omitted, is 200.</summary>
    public IReadOnlyList<int>? ReelSteps { get; init; }

    /// <summary>DIP bank 1's value.</summary>
    public int Dip1 { get; init; }

    /// <summary>DIP bank 2's value.</summary>
    public int Dip2 { get; init; }

    /// <summary>The rotary switch.</summary>
    public int Rotary { get; init; }

    /// <summary>Has a hopper.</summary>
    public bool Hopper { get; init; }

    /// <summary>Each hopper output, in pence; omitted is 100.</summary>
    public int? HopperPence { get; init; }

    /// <summary>The tube-pay outputs in use; omitted is the board's own.</summary>
    public IReadOnlyList<int>? TubeOutputs { get; init; }

    /// <summary>The game's coin inputs; omitted is the known four.</summary>
    public IReadOnlyList<int>? CoinInputs { get; init; }

    /// <summary>Extra switch inputs: up to 4 bytes as hex; omitted is none.</summary>
    public string? Switches { get; init; }

    /// <summary>The cabinet start button's input bit; negative (the default) is 3.</summary>
    public int StartInput { get; init; } = -1;

    /// <summary>The game's own play rules.</summary>
    public Mps2AutoplayProfile? Autoplay { get; init; }

    /// <summary>The return the DIPs are set for.</summary>
    public int? SetPercent { get; init; }

    /// <summary>Where the values came from.</summary>
    public string? Provenance { get; init; }

    /// <summary>Parses a profile from its JSON text.</summary>
    public static Mps2Profile Parse(string json)
    {
        // JSON text of just null deserialises to null and is reported as a FormatException. A
        // missing programRomSha1 makes the deserialiser throw, because the property is required.
        var profile = JsonSerializer.Deserialize<Mps2Profile>(json, JsonOptions) ?? throw new FormatException("The profile is empty.");
        // The comparison is case-sensitive, so "MPS2" is rejected.
        if (profile.Board != "mps2") throw new FormatException($"The profile is for board '{profile.Board}', not mps2.");
        return profile;
    }

    /// <summary>SHA-1 of a ROM image, uppercase hex, for matching a ROM to a profile.</summary>
    public static string Sha1(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // The hex comes out uppercase, 40 digits for the 20-byte hash. All matches against
        // profiles ignore case anyway.
        return Convert.ToHexString(SHA1.HashData(rom));
    }

    /// <summary>The profile as schema-1 profile JSON text.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The coin inputs, in input order, with their face values where known.</summary>
    public IReadOnlyList<(int Input, int Pence)> Coins()
    {
        // Face values come from the autoplay coins first, then from the four known slots. An input
        // found in neither gets 0 and is dropped, so the result can be shorter than CoinInputs.
        var known = Autoplay?.Coins ?? Mps2KnownRamMaps.Coins;
        return (CoinInputs ?? Mps2KnownRamMaps.CoinInputs).Select(input => { var coin = known.FirstOrDefault(c => c.Input == input) ?? Mps2KnownRamMaps.Coins.FirstOrDefault(c => c.Input == input); return (input, coin?.Pence ?? 0); }).Where(c => c.Item2 > 0).ToArray();
    }

    /// <summary>The configuration for a ROM image, or throws when it is not this profile's ROM.</summary>
    public Mps2Configuration ToConfiguration(byte[] programRom, byte[]? initialRam = null, Tms99xxTiming timing = Tms99xxTiming.Stock)
    {
        var sha1 = Sha1(programRom);
        // The hash is checked before anything else is read, so a wrong ROM throws early. Case is
        // ignored, so a lowercase hash in the JSON still matches.
        if (!string.Equals(sha1, ProgramRomSha1, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha1}.");
        // The board always gets exactly four switch bytes. Shorter hex is zero-padded and longer
        // hex is cut, e.g. "0102" gives 01 02 00 00.
        var switches = new byte[4];
        if (Switches is { Length: > 0 } hex)
        {
            // Spaces are stripped, so "01 02" reads as two bytes. An odd digit count or any other
            // non-hex character throws a FormatException.
            var bytes = Convert.FromHexString(hex.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(bytes, switches, Math.Min(bytes.Length, switches.Length));
        }
        // ReelSteps always has eight entries, whatever Reels says. A missing, zero or negative
        // step becomes 200, e.g. [96, 0] gives 96 followed by seven 200s. The DIP casts keep only
        // the low byte, e.g. 0x1FF becomes 0xFF.
        return new Mps2Configuration
        {
            ProgramRom = programRom,
            Reels = Reels,
            ReelSteps = Enumerable.Range(0, 8).Select(i => ReelSteps is { } steps && i < steps.Count && steps[i] > 0 ? steps[i] : 200).ToArray(),
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            Rotary = Rotary,
            Hopper = Hopper,
            HopperPence = HopperPence ?? 100,
            TubeOutputs = TubeOutputs,
            Coins = Coins(),
            Switches = switches,
            InitialRam = initialRam,
            CpuTiming = timing,
        };
    }
}
