/*
 * Tests the one-time import of leftovers from EFME and PFME data folders into SELLAREN's folders.
 * The test writes both settings files, battery files and a layout, and pre-seeds one PFME machine
 * SELLAREN already has. It then runs `LegacyImporter` through `ShouldOffer`, `Scan` and `Execute`.
 * It checks that the settings merge with EFME winning, that files are copied without overwriting
 * existing batteries, and that `MarkOffered` stops the offer.
 */
using System.Text.Json.Nodes;
using Sellaren.WinUI.Migration;
using Xunit;

namespace Sellaren.Tests.Services;

public class LegacyImportTests
{
    [Fact]
    public void EfmeAndPfmeLeftoversAreCopiedOnceWithEfmeSettingsWinning()
    {
        string root = Directory.CreateTempSubdirectory("sellaren-legacy-").FullName;
        try
        {
            string efme = Dir(root, "EFME"), pfme = Dir(root, "PFME"), layouts = Dir(root, "EFME-Layouts");
            // The EFME log directory points inside the EFME folder itself.
            File.WriteAllText(Path.Combine(efme, "settings.json"),
                $$"""{ "showToolbar": false, "logging": { "directory": {{JsonValue.Create(Path.Combine(efme, "logs")).ToJsonString()}} } }""");
            // PFME contributes a volume, a side-panel flag with no SELLAREN counterpart, and a log
            // retention period.
            File.WriteAllText(Path.Combine(pfme, "settings.json"),
                """{ "showToolbar": true, "volume": 40, "showSidePanel": true, "logging": { "retentionDays": 7 } }""");
            File.WriteAllBytes(Path.Combine(efme, "battery-club.nvram"), [1, 2, 3]);
            File.WriteAllBytes(Path.Combine(pfme, "battery-spin-b1.nvram"), [4]);
            File.WriteAllBytes(Path.Combine(pfme, "battery-spin-b1.e2rom"), [5]);
            // The layout is copied byte for byte into the target layouts folder.
            File.WriteAllBytes(Path.Combine(layouts, "Club Classic.efme"), [0x50, 0x4B, 5, 6]);
            string data = Dir(root, "SELLAREN");
            // SELLAREN already runs this PFME machine, without its settings memory.
            File.WriteAllBytes(Path.Combine(Dir(data, "pluto6"), "battery-spin-b1.nvram"), [9]);
            var sources = new LegacyImportSources { EfmeDataDir = efme, EfmeLayoutsDir = layouts, PfmeDataDir = pfme };
            // Targets are the data folder, its Pluto 6 subfolder, the layouts folder, and null for
            // the last slot.
            var targets = new LegacyImportTargets(data, Path.Combine(data, "pluto6"), Path.Combine(root, "Layouts"), null);

            Assert.True(LegacyImporter.ShouldOffer(sources, targets));
            var items = LegacyImporter.Scan(sources, targets);
            // Only items with work are executed, and a fixed date is passed.
            var result = LegacyImporter.Execute(items.Where(i => i.HasWork), sources, targets, new DateTime(2024, 5, 1));

            Assert.Empty(result.Failures);
            Assert.True(result.SettingsReplaced);
            var merged = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "settings.json")))!.AsObject();
            // EFME's `showToolbar` false wins over PFME's true.
            Assert.False(merged["showToolbar"]!.GetValue<bool>());
            // PFME's `volume` is carried under the key `masterVolume`.
            Assert.Equal(40, merged["masterVolume"]!.GetValue<int>());
            Assert.Equal(7, merged["logging"]!["retentionDays"]!.GetValue<int>());
            // The old log directory is not carried, while PFME's retention period still merges
            // into `logging`.
            Assert.Null(merged["logging"]!["directory"]);
            // The side-panel setting is reported as not carried.
            Assert.Contains(result.SettingsNotCarried, line => line.Contains("side panel"));

            Assert.Equal([0x50, 0x4B, 5, 6], File.ReadAllBytes(Path.Combine(root, "Layouts", "Club Classic.efme")));
            Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(data, "battery-club.nvram")));
            // The machine SELLAREN has keeps its battery and gains only the board memory.
            Assert.Equal([9], File.ReadAllBytes(Path.Combine(data, "pluto6", "battery-spin-b1.nvram")));
            Assert.Equal([5], File.ReadAllBytes(Path.Combine(data, "pluto6", "battery-spin-b1.e2rom")));
            Assert.Equal(["PFME battery-spin"], result.SkippedMachines);
            // The pre-seeded machine shows as skipped for its battery and completed for its board
            // memory.
            Assert.Equal(["PFME battery-spin"], result.CompletedMachines);

            LegacyImporter.MarkOffered(targets);
            Assert.False(LegacyImporter.ShouldOffer(sources, targets));
            // Once marked, no offer is made, and a rescan finds no work beyond settings.
            Assert.DoesNotContain(LegacyImporter.Scan(sources, targets), i => i.HasWork && i.Kind != LegacyImportKind.Settings);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// Creates the named folder under the parent if needed and returns its full path.
    /// </summary>
    private static string Dir(string parent, string name) => Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
}
