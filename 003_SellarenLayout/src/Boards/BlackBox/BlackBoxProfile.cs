using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.BlackBox;

namespace Sellaren.Layout.Boards.BlackBox;

/// <summary>The part of a BLACKBOX game that differs between sets: which machine it runs on, the
/// program ROM, the reels, the switches held closed, the coins, and the payout slides.</summary>
/// <remarks>Everything here is per-machine configuration. It round-trips through a profile file that
/// sits next to the layout.</remarks>
public sealed record BlackBoxProfile
{
    /// <summary>Schema version for future migrations.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// The value a newly built profile carries; Parse reads whatever the file holds and does not
    /// compare it with this.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The machine. Always "blackbox"; carried so a BLACKBOX profile can never be fitted to
    /// another board, which is the whole point of the field.</summary>
    public string Board { get; init; } = "blackbox";

    /// <summary>The SHA-1 of the program ROM this profile was made for, as hex.</summary>
    public required string ProgramRomSha1 { get; init; }
    /// <summary>Whether the program's ROMs are stored in reverse order.</summary>
    public bool Reversed { get; init; }
    /// <summary>The number of reels fitted.</summary>
    public int Reels { get; init; } = 3;
    /// <summary>The steps in one turn of a reel.</summary>
    public int ReelSteps { get; init; } = 200;
    /// <summary>The switches held closed, as hex; none when absent.</summary>
    public string? Switches { get; init; }
    /// <summary>Whether battery-backed RAM is fitted.</summary>
    public bool NvramFitted { get; init; } = true;
    /// <summary>
    /// Passed unchanged to the configuration. It is 0 when the file leaves it out.
    /// </summary>
    public int ToneMode { get; init; }
    /// <summary>Accepted coins and the inputs they arrive on.</summary>
    public IReadOnlyList<BlackBoxCoinProfile> Coins { get; init; } = [];
    /// <summary>Payout slides and the value each pays.</summary>
    public IReadOnlyList<BlackBoxPayoutProfile> Payouts { get; init; } = [];
    /// <summary>How the profile came about.</summary>
    public string? Provenance { get; init; }

    /// <summary>Parse and board-check. Throws <see cref="FormatException"/> with a message suitable
    /// for showing as-is.</summary>
    public static BlackBoxProfile Parse(string json)
    {
        // A JSON literal null deserialises to null rather than throwing, so it is reported as an
        // empty profile.
        BlackBoxProfile profile = JsonSerializer.Deserialize<BlackBoxProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // The comparison is ordinal and case-sensitive, so "BlackBox" is rejected. A file with no
        // board field keeps the default "blackbox" and passes.
        if (profile.Board != "blackbox") throw new FormatException(
            $"The profile is for board '{profile.Board}', not blackbox.");
        return profile;
    }

    /// <summary>The SHA-1 of a program ROM, as upper-case hex.</summary>
    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Convert.ToHexString always yields upper-case hex, 40 characters for a SHA-1.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(program));
    }

    /// <summary>The profile as indented JSON, the form the layout's sidecar is stored in.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The machine half of this profile, for the <paramref name="program"/> it was generated
    /// for. Throws when the program is another ROM.</summary>
    public BlackBoxConfiguration ToConfiguration(byte[] program, byte[]? battery = null)
    {
        string sha = Sha1(program);
        // Compared ignoring case, so lower-case hex in a profile file still matches the upper-case
        // hash from Sha1.
        if (!string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(
            $"The profile is for ROM {ProgramRomSha1}, not {sha}.");

        // Six bytes give 48 switches. Shorter hex leaves the remaining bytes zero, and only the
        // first six bytes of longer hex are used.
        byte[] switches = new byte[6];
        if (Switches is not null)
        {
            // Throws FormatException on an odd-length or non-hex string.
            byte[] given = Convert.FromHexString(Switches);
            Array.Copy(given, switches, Math.Min(given.Length, switches.Length));
        }
        return new BlackBoxConfiguration
        {
            ProgramImage = BlackBoxRom.Image(program, Reversed),
            Reels = Reels,
            ReelSteps = ReelSteps,
            InitialRam = battery,
            Switches = switches,
            NvramFitted = NvramFitted,
            ToneMode = ToneMode,
            Coins = [.. Coins.Select(c => (c.Pence, c.Input))],
            Payouts = [.. Payouts.Select(p => (p.Triac, p.Pence))],
        };
    }

    /// <summary>The JSON options every profile is written and read with: indented, camelCase, and
    /// leaving out nulls.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
