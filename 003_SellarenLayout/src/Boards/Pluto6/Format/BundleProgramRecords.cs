namespace Sellaren.Layout.Boards.Pluto6.Format;

using System.IO.Compression;
using Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>A theme bundle's shipped per-record files.</summary>
/// <remarks>
///   Self-sufficiency: a bundle that ships a built image shouldn't also need the receiver to download it. These are the records themselves - a record is small, it just names picture bytes by digest, never holds them. No SQLite: the store is the caller's.
/// </remarks>
public static class BundleProgramRecords
{
    public const string Folder = "ROMs/programs/";

    /// <summary>Every per-record file in a bundle, as records.</summary>
    /// <remarks>
    ///   One that won't deserialise or validate is skipped: loading is best-effort, and a single bad file mustn't take the rest down with it.
    /// </remarks>
    public static IReadOnlyList<ProgramRecord> Read(string path, ICollection<string>? skipped = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        List<ProgramRecord> records = [];

        using (ZipArchive zip = ZipFile.OpenRead (path))
        {
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Zip entries written with backslash separators are normalised here so they still
                // match Folder.
                string name = entry.FullName.Replace ('\\', '/');

                // An empty entry Name marks a directory entry such as the folder itself, which has
                // no content to read. Both the folder and extension tests ignore case.
                if (!name.StartsWith (Folder, StringComparison.OrdinalIgnoreCase) || !name.EndsWith (".json", StringComparison.OrdinalIgnoreCase) || entry.Name.Length == 0)
                    continue;

                // Only data, I/O and JSON failures become skips. Any other exception ends the
                // whole read.
                try
                {
                    using StreamReader sr = new StreamReader (entry.Open ());

                    ProgramRecord r = ProgramRecordJson.Deserialize (sr.ReadToEnd ());
                    ProgramRecordValidation.Validate (r);

                    records.Add (r);
                }
                catch (Exception e) when (e is InvalidDataException or IOException or System.Text.Json.JsonException)
                {
                    // Each skip is reported as "entry path: message". With a null collection,
                    // skips go unreported.
                    skipped?.Add (name + ": " + e.Message);
                }
            }
        }

        return records;
    }

    /// <summary>Stamp the built records for already-built images into an existing bundle, each as its own file under <see cref="Folder" />.</summary>
    /// <remarks>
    ///   Digests that are empty, repeated, or have no record in the store are left out; an entry already at the same path is replaced.
    /// </remarks>
    public static int Embed(string path, IEnumerable<string> imageDigests, ProgramRecordStore store)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace (path);
        ArgumentNullException.ThrowIfNull (imageDigests);
        ArgumentNullException.ThrowIfNull (store);

        // Digests are compared ignoring case, so "ab12" and "AB12" count once, matching the
        // upper-cased entry names below.
        List<string> digests = imageDigests
            .Where (r => r is not null and not "")
            .Distinct (StringComparer.OrdinalIgnoreCase)
            .ToList ();

        // Returning here means the archive is never opened for update when there is nothing to
        // write.
        if (digests.Count == 0)
            return 0;

        int written = 0;

        using ZipArchive zip = ZipFile.Open (path, ZipArchiveMode.Update);

        foreach (string digest in digests)
        {
            if (!store.TryGet (digest, out ProgramRecord? r) || r is null)
                continue;

            // The entry name is the first 16 digest characters in upper case. For example,
            // "0123456789abcdef99" becomes "ROMs/programs/0123456789ABCDEF.json", and a shorter
            // digest is used whole.
            string entryName = Folder + digest[..Math.Min (16, digest.Length)].ToUpperInvariant () + ".json";

            // CreateEntry does not replace an existing entry of the same name, so the old one is
            // deleted first to avoid two entries at one path.
            zip.GetEntry (entryName)?.Delete ();

            using StreamWriter sw = new StreamWriter (zip.CreateEntry (entryName).Open ());

            sw.Write (ProgramRecordJson.Serialize (r));

            written++;
        }

        // This counts only the records actually written, not the digests passed in.
        return written;
    }
}
