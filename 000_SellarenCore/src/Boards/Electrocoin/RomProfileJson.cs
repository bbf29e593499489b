using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Sellaren.Core.Reels;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// Reads and writes <c>profile.json</c>: camel-case names, enums by name, reel bands as their
/// strips of symbols and coil phases as hex bytes.
/// </summary>
public static class RomProfileJson
{
    /// <summary>The options every profile is read and written with.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(), new ReelBandsJsonConverter() },
    };

    /// <summary>
    /// A profile from its JSON. A profile that pins its ROM under the older <c>romSha256</c> name
    /// reads as pinning it under <c>sha256</c>.
    /// </summary>
    /// <exception cref="JsonException">The text is not a profile: not JSON, or without a name.</exception>
    public static RomProfile? Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        var node = JsonNode.Parse(json);
        if (node is JsonObject root && root["sha256"] is null && root["romSha256"] is JsonValue legacy)
            root["sha256"] = legacy.GetValue<string>();
        return node.Deserialize<RomProfile>(Options);
    }

    /// <summary>A profile as JSON, pinned to the ROM whose SHA-256 is <paramref name="romSha256"/> where one is given.</summary>
    public static string Serialize(RomProfile profile, string? romSha256 = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var pinned = string.IsNullOrWhiteSpace(romSha256) ? profile : profile with { DeclaredRomSha256 = romSha256.ToLowerInvariant() };
        return JsonSerializer.Serialize(pinned, Options);
    }
}

/// <summary>
/// Reel bands as <c>{"strips": [["BAR", "7", ...], ...], "symbolsPerReel": n, "stepsPerSymbol": m}</c>:
/// each strip lists a reel's symbols in stop order, by name or number.
/// </summary>
public sealed class ReelBandsJsonConverter : JsonConverter<ReelBands>
{
    public override ReelBands? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        var node = JsonNode.Parse(ref reader) as JsonObject ?? throw new JsonException("Reel bands must be an object.");
        var strips = node["strips"] as JsonArray ?? throw new JsonException("Reel bands need their strips.");
        var codes = strips.Select(strip => (IReadOnlyList<int>)(strip as JsonArray ?? throw new JsonException("A strip must be a list."))
            .Select(Code).ToList()).ToList();
        int stepsPerSymbol = node["stepsPerSymbol"]?.GetValue<int>() ?? 1;
        int? stepsPerRevolution = node["stepsPerRevolution"]?.GetValue<int>();
        try
        {
            return ReelBands.FromCodes(codes, stepsPerSymbol, stepsPerRevolution);
        }
        catch (ArgumentException ex)
        {
            throw new JsonException(ex.Message, ex);
        }
    }

    public override void Write(Utf8JsonWriter writer, ReelBands value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteStartArray("strips");
        for (int reel = 0; reel < value.ReelCount; reel++)
        {
            writer.WriteStartArray();
            for (int stop = 0; stop < value.SymbolsPerReel; stop++)
                writer.WriteStringValue(((int)value.SymbolAt(reel, stop)).ToString(CultureInfo.InvariantCulture));
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteNumber("symbolsPerReel", value.SymbolsPerReel);
        writer.WriteNumber("stepsPerSymbol", value.StepsPerSymbol);
        writer.WriteNumber("stepsPerRevolution", value.StepsPerRevolution);
        writer.WriteEndObject();
    }

    private static int Code(JsonNode? symbol)
    {
        if (symbol is JsonValue value && value.TryGetValue<int>(out var number)) return number;
        var text = symbol?.GetValue<string>() ?? throw new JsonException("A strip holds a blank symbol.");
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
        return Enum.TryParse<ReelSymbol>(text, ignoreCase: true, out var named)
            ? (int)named
            : throw new JsonException($"'{text}' is not a reel symbol.");
    }
}

/// <summary>Bytes as a list of hex strings (<c>["0x01", "0x02"]</c>); plain numbers read too.</summary>
public sealed class HexByteArrayJsonConverter : JsonConverter<byte[]>
{
    public override byte[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        var array = JsonNode.Parse(ref reader) as JsonArray ?? throw new JsonException("Expected a list of bytes.");
        return [.. array.Select(ByteOf)];
    }

    public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var b in value) writer.WriteStringValue($"0x{b:X2}");
        writer.WriteEndArray();
    }

    private static byte ByteOf(JsonNode? node)
    {
        if (node is JsonValue value && value.TryGetValue<int>(out var number) && number is >= 0 and <= 255) return (byte)number;
        var text = node?.GetValue<string>()?.Trim() ?? string.Empty;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        return byte.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)
            ? b
            : throw new JsonException($"'{node}' is not a byte.");
    }
}
