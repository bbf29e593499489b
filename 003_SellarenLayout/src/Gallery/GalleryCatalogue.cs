using System.IO.Compression;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Gallery;

/// <summary>
/// The browsable gallery: the machines read from bundle files, grouped into families.
/// </summary>
/// <remarks>
/// Each machine is read from the bundle's <c>layout.json</c> and, for boards that use one, its
/// <c>profile.json</c>. A malformed bundle degrades to "not a machine", never the catalogue.
/// Family, accent and rank come from the profile; a machine without a family falls back to
/// "Other". The bundle's own cabinet is authoritative over the profile's.
/// </remarks>
public sealed record GalleryCatalogue(IReadOnlyList<GalleryFamily> Families)
{
    /// <summary>Every machine across all families.</summary>
    public IEnumerable<GalleryMachine> AllMachines => Families.SelectMany(f => f.Machines);

    /// <summary>Scans bundle files on disk and builds the gallery projection.</summary>
    public static GalleryCatalogue Scan(IEnumerable<string> bundlePaths)
    {
        var machines = new List<GalleryMachine>();
        foreach (var p in bundlePaths)
        {
            // Unreadable bundles and bundles that are not machines are dropped, so one bad file
            // only shrinks the gallery.
            if (TryRead(p) is { } machine) machines.Add(machine);
        }
        return Build(machines);
    }

    /// <summary>Families ordered by their lowest positive rank, then name; machines by jackpot, then name.</summary>
    /// <remarks>
    /// A machine without a family is filed under "Other".
    /// </remarks>
    public static GalleryCatalogue Build(IEnumerable<GalleryMachine> machines) =>
        new(machines
            .GroupBy(m => string.IsNullOrWhiteSpace(m.Family) ? "Other" : m.Family)
            .Select(g => new GalleryFamily(
                g.Key,
                g.Select(m => m.FamilyAccent).FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? "",
                g.OrderBy(m => m.HeadlineConfig?.JackpotPounds ?? 0)
                    .ThenBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .OrderBy(f => f.Machines.Select(m => m.FamilyRank).Where(r => r > 0).DefaultIfEmpty(int.MaxValue).Min())
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList());

    /// <summary>Reads one bundle file; null when it is unreadable or not a machine.</summary>
    public static GalleryMachine? TryRead(string bundlePath)
    {
        try
        {
            using var file = File.OpenRead(bundlePath);
            return TryRead(file, bundlePath);
        }
        catch { return null; }
    }

    /// <summary>Reads one bundle from a seekable stream.</summary>
    public static GalleryMachine? TryRead(Stream bundle, string bundlePath)
    {
        try
        {
            // leaveOpen keeps the caller's stream alive, and the caller disposes it.
            using var zip = new ZipArchive(bundle, ZipArchiveMode.Read, leaveOpen: true);
            var layoutEntry = zip.GetEntry("layout.json");
            // A zip without layout.json is not a machine.
            if (layoutEntry is null) return null;

            LayoutManifest manifest;
            using (var reader = new StreamReader(layoutEntry.Open()))
                manifest = LayoutJson.Deserialize(reader.ReadToEnd());

            // A missing or unparsable profile yields null, and the machine still loads with the
            // fallbacks below.
            var profile = BoardSets.UsesRomProfile(manifest.Board) ? TryReadProfile(zip) : null;
            // A blank or "Untitled" name falls back to the profile's model name, then to the file
            // name without extension.
            var title = string.IsNullOrWhiteSpace(manifest.Name) || manifest.Name == "Untitled"
                ? profile?.ModelName ?? Path.GetFileNameWithoutExtension(bundlePath)
                : manifest.Name;
            var family = !string.IsNullOrWhiteSpace(profile?.Family) ? profile!.Family : "Other";
            var accent = profile?.FamilyAccent ?? "";
            // Rank 0 means unranked. Build ignores ranks of 0 or below, so a family with only
            // those sorts after ranked ones.
            var rank = profile?.FamilyRank ?? 0;
            // Unset defers to the profile's cabinet, then to the type default when there is no
            // profile.
            var cabinet = manifest.Cabinet != Cabinet.Unset ? manifest.Cabinet : profile?.Cabinet ?? default;

            // An absent DIP setting becomes the type's default value.
            var dip = manifest.DipSwitches.GetValueOrDefault();
            // Without a profile there is no config menu and no default config beyond the first.
            var configs = profile is null ? [] : profile.Dip.EnumerateConfigs(dip);
            // The profile's match for the DIP setting wins, and without one the first listed
            // config is used. With no profile the list is empty, so this is the default value.
            var defaultCfg = profile?.Dip.ConfigForDip(dip) ?? configs.FirstOrDefault();

            var defaultHasSkin = !string.IsNullOrEmpty(manifest.DefaultSkinId);
            return new GalleryMachine(bundlePath, title, profile?.Name ?? string.Empty, family, accent, rank, cabinet, defaultHasSkin, manifest.DefaultSkinId, dip, configs, defaultCfg)
            {
                Board = manifest.Board,
            };
        }
        catch
        {
            return null; // a malformed or stray zip never takes the gallery down
        }
    }

    private static RomProfile? TryReadProfile(ZipArchive zip)
    {
        var profileEntry = zip.GetEntry("profile.json");
        if (profileEntry is null) return null;
        try
        {
            using var reader = new StreamReader(profileEntry.Open());
            return RomProfileJson.Deserialize(reader.ReadToEnd());
        }
        catch { return null; }
    }
}

/// <summary>One family of gallery machines, with its accent.</summary>
public sealed record GalleryFamily(string Name, string Accent, IReadOnlyList<GalleryMachine> Machines);
