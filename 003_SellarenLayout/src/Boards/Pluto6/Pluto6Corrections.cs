using System;
using System.IO;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Pluto6.Content;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Layout.Boards.Pluto6;

/// <summary>
/// The corrections that apply to Pluto 6 boards: where they come from, and how they are
/// applied to the program records.
/// </summary>
public static class Pluto6Corrections
{
    /// <summary>The folder under Assets, beside the binaries, that holds the shipped corrections.</summary>
    public const string BundledFolderName = "Hotfixes";

    /// <summary>
    /// Which table a bundle's heals ask for, or none at all.
    ///
    /// The bundle's own corrections are used when they parse to at least one entry; otherwise
    /// the copies this program carries are loaded.
    /// </summary>
    public static ContentHotfixTable TableFor(BundleProfileHeals heals)
    {
        // With no heals, or other boards disabled, there is no table, and Apply passes null to the
        // store.
        if (heals is null || !heals.OtherBoardsEnabled)
        {
            return null;
        }

        var fromBundle = heals.ToJson();
        if (fromBundle is not null)
        {
            try
            {
                // A parse that yields no entries falls through to the copies this program carries,
                // as a JSON error does.
                var parsed = ContentHotfixTable.ParseHeals(fromBundle, "pluto6");
                if (parsed.Count > 0)
                {
                    return parsed;
                }
            }
            catch (System.Text.Json.JsonException error)
            {
                // Only JSON errors are caught; any other exception from parsing propagates.
                heals.Log?.Invoke($"Ignored the corrections for pluto6: {error.Message}");
            }
        }

        // BundledFolder returns null when neither folder exists, and that null is passed on
        // unchanged.
        return ContentHotfixTable.TryLoadFrom(null, heals.Log, BundledFolder());
    }

    /// <summary>
    /// Puts a bundle's corrections into the shared program record store and logs how many there are.
    /// </summary>
    public static void Apply(BundleProfileHeals heals)
    {
        var table = TableFor(heals);
        // This call happens even when the table is null.
        ProgramRecordStore.Default.UseHotfixes(table);
        heals?.Log?.Invoke("pluto6: " +
            (table is null ? "no corrections for program records" : $"{table.Count} correction(s) for program records"));
    }

    /// <summary>
    /// The folder the corrections ship in: <c>Assets/Hotfixes</c> beside the binaries, else the
    /// repository's hotfixes folder, or null when neither is found.
    /// </summary>
    private static string BundledFolder()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "Assets", BundledFolderName);
        // The folder beside the binaries is preferred over the repository's.
        if (Directory.Exists(beside))
        {
            return beside;
        }

        var repository = Sellaren.Core.Boards.Pluto6.Pluto6Repository.Root();
        return repository is null ? null : Path.Combine(Sellaren.Core.Boards.Pluto6.Pluto6Repository.Assets(repository), "hotfixes");
    }
}
