using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Core.Boards.Electromech;

/// <summary>
/// The answers an electromechanical machine's circuit does not give by itself: which switch starts
/// a game, which switches take which coins (and which solenoid locks each out), which solenoids pay
/// out what, and where each reel stops. Switches, solenoids and reels are addressed by their
/// position in the circuit: switch 4 is the fourth input the netlist wires.
/// </summary>
public sealed record ElectromechProfile
{
    /// <summary>SHA-1 of the netlist the profile was worked from, upper-case hex.</summary>
    public required string NetlistSha1 { get; init; }

    /// <summary>The switch that starts a game; null where none is known.</summary>
    public int? StartSwitch { get; set; }

    public IReadOnlyList<ElectromechCoin> Coins { get; init; } = [];

    public IReadOnlyList<ElectromechPayout> Payouts { get; init; } = [];

    /// <summary>Each reel's number of stops, reel 0 first.</summary>
    public IReadOnlyList<int> ReelStops { get; set; } = [];

    /// <summary>What drafted the profile, where it was not written by hand.</summary>
    public string? Provenance { get; init; }

    /// <summary>SHA-1 of a netlist, upper-case hex.</summary>
    public static string Sha1(byte[] netlist)
    {
        ArgumentNullException.ThrowIfNull(netlist);
        return Convert.ToHexString(SHA1.HashData(netlist));
    }

    /// <summary>A profile from its JSON.</summary>
    /// <exception cref="FormatException">The text is empty or names no netlist.</exception>
    public static ElectromechProfile Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<ElectromechProfile>(json, JsonOptions)
                   ?? throw new FormatException("The profile is empty.");
        }
        catch (JsonException ex)
        {
            throw new FormatException($"The electromech profile could not be read: {ex.Message}", ex);
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>A coin the machine takes: its value, the switch it closes, and the solenoid that locks it out.</summary>
/// <param name="Pence">The coin's value.</param>
/// <param name="Switch">The switch (circuit input) the coin closes as it drops.</param>
public sealed record ElectromechCoin(int Pence, int Switch)
{
    /// <summary>The solenoid (circuit output) that refuses the coin while it is energised; null where none does.</summary>
    public int? Lockout { get; set; }
}

/// <summary>A payout the machine makes: the solenoid that drops a coin, and what the coin is worth.</summary>
/// <param name="Solenoid">The solenoid (circuit output) that pays.</param>
/// <param name="Pence">The value of each coin it drops.</param>
public sealed record ElectromechPayout(int Solenoid, int Pence);
