using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellaren.Layout.Bundles;

/// <summary>Edits single top-level sections of a layout's profile file.</summary>
/// <remarks>
/// The profile file is an open vocabulary of top-level sections: nothing here iterates
/// "known" keys, so a section this tool does not know survives an edit of another.
/// </remarks>
public static class ProfileSectionEdit
{
    /// <summary>
    /// Keys that SectionKey never reports; the match is ordinal, so "Money" would count as a
    /// section.
    /// </summary>
    private static readonly HashSet<string> DocumentKeys = new(StringComparer.Ordinal)
        { "schemaVersion", "name", "money" };

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Carries a section in (or replaces it) while preserving every OTHER top-level key, its key
    /// order intact. <paramref name="sectionJson"/> is the section's own object, NOT the profile's root.
    /// </summary>
    /// <remarks>
    /// A profile file WITHOUT the section gets it appended. A blank profile is started from a
    /// <c>schemaVersion</c> root; one that is not a JSON object ⇒ <see cref="FormatException"/>.
    /// Other roots are preserved as PARSED (their numbers and string escapes come back normalised).
    /// </remarks>
    public static string Replace(string? profileJson, string key, string sectionJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(sectionJson);

        JsonObject section = ParseObject(sectionJson, "The section");
        // A blank profile starts as {"schemaVersion": 1}, so the section lands after it.
        JsonObject root = string.IsNullOrWhiteSpace(profileJson)
            ? new JsonObject { ["schemaVersion"] = 1 }
            : ParseObject(profileJson, "The profile");
        if (root.ContainsKey(key))
        {
            // Replacing IN PLACE, where the key is: changing a file that already has the
            // section should not reorder the rest of it.
            var rebuilt = new JsonObject();
            // ToList takes a snapshot because entries are removed while looping. Each node must
            // leave root before joining rebuilt, since a JsonNode has only one parent and adding a
            // parented node throws.
            foreach ((string k, JsonNode? v) in root.ToList())
            {
                root.Remove(k);
                // The order is kept: {a, money, b} with key "money" becomes {a, money', b}.
                rebuilt[k] = k == key ? section : v;
            }

            root = rebuilt;
        }
        else
        {
            root[key] = section; // appended
        }

        return root.ToJsonString(Indented);
    }

    /// <summary>The object under <paramref name="key"/>, indented — <see langword="null"/> when the file is blank or has no such object.</summary>
    public static string? Section(string? profileJson, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (string.IsNullOrWhiteSpace(profileJson)
            || ParseObject(profileJson, "The profile")[key] is not JsonObject section)
        {
            return null;
        }

        return section.ToJsonString(Indented);
    }

    /// <summary>
    /// The key of the (only) section object of a profile besides <c>schemaVersion</c>,
    /// <c>name</c> and <c>money</c> — <see langword="null"/> when there are more than one,
    /// none, or the file is blank or unreadable.
    /// </summary>
    public static string? SectionKey(string? profileJson)
    {
        if (string.IsNullOrWhiteSpace(profileJson))
        {
            return null;
        }

        JsonObject root;
        try
        {
            root = ParseObject(profileJson, "The profile");
        } catch (FormatException)
        {
            // Unreadable input counts as "no single section" rather than an error.
            return null;
        }

        // Only object-valued keys count as sections; with two or more, the answer is null.
        var sections = root.Where(p => p.Value is JsonObject && !DocumentKeys.Contains(p.Key)).Select(p => p.Key).ToArray();
        return sections is [var key] ? key : null;
    }

    private static JsonObject ParseObject(string json, string what)
    {
        try
        {
            // The JSON literal null and non-object roots both land here; JsonException becomes
            // FormatException so callers catch one type.
            return JsonNode.Parse(json) as JsonObject
                ?? throw new FormatException($"{what} is not a JSON object.");
        } catch (JsonException ex)
        {
            throw new FormatException($"{what} is not valid JSON: {ex.Message}", ex);
        }
    }
}
