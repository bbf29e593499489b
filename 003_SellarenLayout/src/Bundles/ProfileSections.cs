using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellaren.Layout.Bundles;

/// <summary>Reads and writes the per-layout sections of a starter image's embedded profile.json.</summary>
/// <remarks>
/// Every layout carries its own optional section under one key (<c>mpu4</c>, <c>electroMech</c>, …),
/// so the parsing and reconstruction are generic; only the key, the label for malformed-file
/// errors and the target type are per-layout.
/// </remarks>
public static class ProfileSections
{
    /// <summary>The layout's section from a profile document, or <see langword="null"/> when absent or empty.</summary>
    /// <exception cref="InvalidDataException">
    /// The section is present but not a JSON object of the expected shape.
    /// </exception>
    public static T? Read<T>(string? profileJson, string key, string label,
        Func<string, T> parse) where T : class
    {
        ArgumentNullException.ThrowIfNull(parse);
        // A blank or whitespace-only profile means no section at all, so it never reaches the
        // parser and gives null rather than an error.
        if (string.IsNullOrWhiteSpace(profileJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(profileJson);
            // A missing key gives null. Only parse failures, of the document or of the section
            // through parse, become InvalidDataException. Any other exception from parse passes
            // through unwrapped.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(key, out var section)
                && section.ValueKind == JsonValueKind.Object
                    ? parse(section.GetRawText())
                    : null;
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            // Failures of the whole document land here as well as failures of the section, so the
            // message names the label even when the outer JSON is the broken part.
            throw new InvalidDataException(
                $"The layout's profile.json has a malformed {label} section: {e.Message}", e);
        }
    }

    /// <summary>A wrapper document holding a layout's section, its name and optionally its money profile.</summary>
    public static string Write(string key, string name, string sectionJson, MoneyProfile? money = null)
    {
        // The schema version is always written as 1. JsonNode.Parse throws JsonException if
        // sectionJson is not valid JSON.
        var document = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["name"] = name,
            [key] = JsonNode.Parse(sectionJson),
        };
        // With no money profile, the key is left out entirely rather than written as null.
        if (money != null) document["money"] = JsonNode.Parse(money.ToJson());
        return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
