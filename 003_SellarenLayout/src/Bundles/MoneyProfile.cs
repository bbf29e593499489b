using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// The money section of a layout's profile.json.
///
/// <para>
/// The file is made of independent top-level sections, so a section the running tool does not
/// know about survives untouched.
/// </para>
/// </summary>
public sealed record MoneyProfile
{
    /// <summary>The top-level key of the section in the file.</summary>
    public const string Key = "money";

    /// <summary>The credit cells as written in the file.</summary>
    public IReadOnlyList<MoneyCellProfile> Credit { get; init; } = Array.Empty<MoneyCellProfile>();

    /// <summary>The bank cells as written in the file.</summary>
    public IReadOnlyList<MoneyCellProfile> Bank { get; init; } = Array.Empty<MoneyCellProfile>();

    /// <summary>Free annotation for the person editing the file — ignored.</summary>
    public string? Source { get; init; }

    /// <summary>The credit cells, placed against the given RAM base.</summary>
    public IReadOnlyList<MoneyCell> CreditCells(long ramBase) => Credit.Select(c => c.ToCell(ramBase)).ToArray();

    /// <summary>The bank cells, placed against the given RAM base.</summary>
    public IReadOnlyList<MoneyCell> BankCells(long ramBase) => Bank.Select(c => c.ToCell(ramBase)).ToArray();

    /// <summary>Reads the section's own JSON.</summary>
    public static MoneyProfile Parse(string json)
        => JsonSerializer.Deserialize<MoneyProfile>(json, Options) ?? throw new JsonException("The money section is empty.");

    /// <summary>Pretty-printed, ready to drop into the file.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// The money section carried by a profile.json — or <see langword="null"/> when there is
    /// none, or when it has no credit cells.
    ///
    /// <para>
    /// Malformed ⇒ <see cref="InvalidDataException"/> naming the file and the problem.
    /// </para>
    /// </summary>
    public static MoneyProfile? Read(string profileJson)
    {
        MoneyProfile? money = ProfileSections.Read(profileJson, Key, Key, Parse);
        if (money is null)
        {
            return null;
        }

        try
        {
            // Touch every cell NOW so a typo in a hex address or an out-of-range width is reported as such.
            foreach (MoneyCellProfile c in money.Credit.Concat(money.Bank))
            {
                _ = c.AddressValue();
                // Widths are checked on bank cells as well, and before the empty-credit test
                // below, so a malformed bank cell throws even when the section would come back as
                // null.
                if (c.Bytes is < 1 or > 4)
                {
                    throw new FormatException($"cell {c.Address} is {c.Bytes} bytes wide; 1 to 4 are allowed.");
                }
            }
        }
        catch (FormatException ex)
        {
            // Only FormatException is rewrapped, with the original kept as the inner exception;
            // any other exception type passes through unchanged.
            throw new InvalidDataException($"The layout's profile.json has a malformed money section: {ex.Message}", ex);
        }

        // A section holding only bank cells is treated as absent.
        return money.Credit.Count != 0 ? money : null;
    }

    /// <summary>
    /// Carries a money section in (or replaces it; <paramref name="money"/> <see langword="null"/>
    /// removes it), <b>preserving every other top-level section of the file</b>.
    /// </summary>
    public static string With(string profileJson, MoneyProfile? money)
    {
        ArgumentNullException.ThrowIfNull(profileJson);
        JsonObject root = JsonNode.Parse(profileJson) as JsonObject
            ?? throw new InvalidDataException("profile.json is not an object.");
        // The removal also runs when money is null, which is how null drops the section; re-adding
        // puts the key last instead of at its old position.
        root.Remove(Key); // put a fresh one at the end
        if (money is not null)
        {
            // Going through ToJson applies Options, so names are camelCase and a null Source is
            // omitted; the indented writer below only formats.
            root[Key] = JsonNode.Parse(money.ToJson());
        }

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        WriteIndented = true,
    };
}
