using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Electromech;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>
/// The profile of one electromech, keyed by the SHA-1 of its netlist: its coins and payouts, its
/// start switch and where its reels rest, all addressed by position in the circuit.
/// </summary>
public sealed record ElectromechProfile
{
    public const int CurrentSchemaVersion = 1;
    public const string BoardKey = "electromech";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = BoardKey;

    /// <summary>The SHA-1 of the netlist this profile was made for, as hex.</summary>
    public required string NetlistSha1 { get; init; }

    /// <summary>The coins, each on the switch it trips.</summary>
    public IReadOnlyList<ElectromechCoin> Coins { get; init; } = [];

    /// <summary>The payouts, each on the solenoid that fires it.</summary>
    public IReadOnlyList<ElectromechPayout> Payouts { get; init; } = [];

    /// <summary>The switch the start button trips, or null.</summary>
    public int? StartSwitch { get; set; }

    /// <summary>Each reel's resting stop, one a reel.</summary>
    public IReadOnlyList<int> ReelStops { get; set; } = [];

    public string? Provenance { get; init; }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Parses a profile, refusing one another board wrote.</summary>
    public static ElectromechProfile Parse(string json)
    {
        var profile = JsonSerializer.Deserialize<ElectromechProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        if (profile.Board != BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        return profile;
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The SHA-1 of a netlist, as upper-case hex.</summary>
    public static string Sha1(byte[] netlist)
    {
        ArgumentNullException.ThrowIfNull(netlist);
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(netlist));
    }

    /// <summary>The machine's configuration, for the netlist this profile was made for; throws for another.</summary>
    public ElectromechConfiguration ToConfiguration(byte[] netlist)
    {
        var sha = Sha1(netlist);
        if (!string.Equals(sha, NetlistSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for netlist {NetlistSha1}, not {sha}.");
        return new ElectromechConfiguration
        {
            Netlist = netlist,
            Coins = Coins,
            Payouts = Payouts,
            StartSwitch = StartSwitch,
            ReelStops = ReelStops,
        };
    }
}
