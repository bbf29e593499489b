using System;
using System.IO;
using System.Text.Json;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Layout.Boards.Pluto6;

/// <summary>
/// Adopts the program record a layout ships into the record store when the layout's record changes.
/// </summary>
public static class Pluto6LayoutRecordAdoption
{
    /// <summary>
    /// What changed, in operator words, or none when nothing did.
    ///
    /// When the new record is empty the old one is removed, and nothing is reported if the store
    /// did not remove it.
    /// </summary>
    public static string Adopt(ProgramRecordStore store, string before, string after)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Identical text, including both being null, means no change. The comparison is ordinal,
        // so any difference in case or whitespace counts as a change.
        if (string.Equals(before, after, StringComparison.Ordinal))
        {
            return null;
        }

        var incoming = Read(after);
        if (incoming is not null)
        {
            // Saving the new record is all that happens here; nothing is done to the record named
            // in before.
            store.SaveLayout(incoming);

            var entered = incoming.Strips?.Manual?.Count ?? 0;
            return $"took the layout's record for {Short(incoming.Sha256)} ({entered} reel(s) entered by hand)";
        }

        // A non-empty record that fails to read is ignored: nothing is saved or removed, and null
        // is returned.
        if (string.IsNullOrWhiteSpace(after))
        {
            var removed = Read(before);
            if (removed is not null)
            {
                return store.RemoveLayoutRecord(removed.Sha256)
                    ? $"dropped the layout's record for {Short(removed.Sha256)}"
                    : null;
            }
        }

        return null;
    }

    /// <summary>Reads a record, or null when there is none or it is not valid.</summary>
    private static ProgramRecord Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The JSON is corrected before it is deserialized, then validated. Only the listed
            // exceptions give null; any other propagates.
            var record = ProgramRecordJson.Deserialize(Pluto6BoardSet.CorrectedProfile(json));
            ProgramRecordValidation.Validate(record);
            return record;
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the first 16 characters of the digest. A shorter value is returned whole, so a
    /// 10-character value stays 10 characters.
    /// </summary>
    private static string Short(string sha256) => sha256[..Math.Min(16, sha256.Length)];
}
