/*
 * Converts a nullable byte to and from a JSON string made of "0x" and hex digits, and passes a
 * JSON null through unchanged in both directions.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

// JSON <-> nullable DIP-switch byte. Stored as a "0x05" hex string rather than a JSON number;
// a JSON null reads and writes as null.
public sealed class HexByteJsonConverter : JsonConverter<byte?>
{
    public override byte? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        string text = reader.GetString()
            ?? throw new JsonException("DIP byte cannot be null text.");
        // The prefix check is case-sensitive, so "0X05" is rejected, and the length check rejects
        // a bare "0x" with no digits.
        if (!text.StartsWith("0x", StringComparison.Ordinal) || text.Length <= 2)
        {
            throw new JsonException("DIP byte must use a lower-case 0x prefix.");
        }
        // Values above 0xFF, such as "0x100", do not fit a byte, so they fail here and throw.
        if (!byte.TryParse(text.AsSpan(2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out byte value))
        {
            throw new JsonException($"Invalid DIP byte hex value '{text}'.");
        }
        return value;
    }

    public override void Write(Utf8JsonWriter writer, byte? value, JsonSerializerOptions options)
    {
        if (value.HasValue)
        {
            // The x2 format pads to two lower-case digits, so 5 writes "0x05" and 255 writes
            // "0xff".
            writer.WriteStringValue($"0x{value.Value:x2}");
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
