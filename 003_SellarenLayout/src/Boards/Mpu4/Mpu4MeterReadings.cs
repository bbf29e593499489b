/*
 * Holds the two long meters and an optional percentage target, filled from a .gam file through
 * FromGam or from a JSON entry through Parse, and written back with ToJson. Both JSON directions
 * share JsonOptions, so the camelCase names that are written are the names read back, and a null
 * TargetPercent is left out.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>The optional meter pair inside an MFME backup. Accounting stores only the two captured meters and an
/// optional percentage.</summary>
public sealed record Mpu4MeterReadings
{
    public const string EntryName = "meters.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The two long meters captured by the MFME writer.</summary>
    public long TotalIn { get; init; }

    public long TotalOut { get; init; }

    /// <summary>The percentage target read from a <c>.gam</c>.</summary>
    public int? TargetPercent { get; init; }

    public static Mpu4MeterReadings? FromGam(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        var inValue = Number(gam.Value("TotalIn"));
        var outValue = Number(gam.Value("TotalOut"));
        // If neither meter parses there are no readings at all; if only one parses, the other
        // becomes 0, and negative values are clamped to 0.
        if (inValue is null && outValue is null) return null;
        // SetPercent is kept only within 1–100, so 0, 150 or text give a null target.
        var target = Number(gam.Value("SetPercent"));
        return new Mpu4MeterReadings
        {
            TotalIn = Math.Max(0, inValue ?? 0),
            TotalOut = Math.Max(0, outValue ?? 0),
            TargetPercent = target is > 0 and <= 100 ? (int)target.Value : null,
        };
    }

    public static Mpu4MeterReadings? Parse(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Malformed JSON yields null instead of throwing, and the literal null also deserializes
        // to null.
        try { return JsonSerializer.Deserialize<Mpu4MeterReadings>(bytes, JsonOptions); }
        catch (JsonException) { return null; }
    }

    public byte[] ToJson() => new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(this, JsonOptions));

    private static long? Number(string value) => long.TryParse(value, NumberStyles.Integer,
        CultureInfo.InvariantCulture, out var number) ? number : null;
}
