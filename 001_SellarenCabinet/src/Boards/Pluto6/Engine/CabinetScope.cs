using Sellaren.Core.Boards.Pluto6.Soak;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// The selected image's persistence namespace. Two builds of one software release deliberately have
/// different keys; a pasted ROM gets a hash-derived scope, a layout one named by its id.
/// </summary>
internal static class CabinetScope
{
    private const string LegacyBatteryFileName = "nvram.bin";
    private const string LegacyMachineStateFileName = "machine.state";

    /// <summary>
    /// Every layout with a blank id shares the "unnamed" scope and its saves.
    /// </summary>
    public static string ForLayout(string layoutId) =>
        string.IsNullOrWhiteSpace(layoutId) ? "unnamed" : layoutId;

    /// <summary>
    /// Only the first 16 hex characters are kept, lowercased. A hash starting "ABCDEF0123456789"
    /// gives "rom-abcdef0123456789". A shorter string is used whole.
    /// </summary>
    public static string ForRom(string romSha256) =>
        $"rom-{(romSha256.Length >= 16 ? romSha256[..16] : romSha256).ToLowerInvariant()}";

    /// <summary>A named layout's scope, alone while its host ROM has no embedded card program to scope by.</summary>
    public static string ForLayout(string layoutId, string? cardProgramSha256) =>
        WithCardProgram(ForLayout(layoutId), cardProgramSha256);

    /// <summary>A loose image's scope, alone while it has no embedded card program to scope by.</summary>
    public static string ForRom(string romSha256, string? cardProgramSha256) =>
        WithCardProgram(ForRom(romSha256), cardProgramSha256);

    /// <summary>
    /// Appends "-game-" and the first 16 characters of the card program's hash, so each card program gets
    /// its own scope; without a card program hash the scope stays as it is.
    /// </summary>
    private static string WithCardProgram(string scope, string? cardProgramSha256) =>
        string.IsNullOrWhiteSpace(cardProgramSha256) ? scope : $"{scope}-game-{(cardProgramSha256.Length >= 16 ? cardProgramSha256[..16] : cardProgramSha256).ToLowerInvariant()}";

    public static string BatteryPath(string scope) =>
        Path.Combine(PfmeStorage.DataDirectory, $"battery-{scope}.nvram");

    public static string MachineStatePath(string scope) =>
        Path.Combine(PfmeStorage.DataDirectory, $"machine-{scope}.state");

    /// <summary>One seat's own battery, named for the same scope as its host's.</summary>
    public static string StationBatteryPath(string scope, int board) =>
        Path.Combine(PfmeStorage.DataDirectory, $"battery-{scope}-b{board}.nvram");

    /// <summary>Copy the combined legacy battery and machine-state files once to this exact runtime scope.</summary>
    public static bool MigrateLegacyState(string scope)
    {
        var battery = BatteryPath(scope);
        var legacy = Path.Combine(PfmeStorage.DataDirectory, LegacyBatteryFileName);

        // An existing battery in this scope always wins. The legacy files are copied, never moved,
        // so they stay for other scopes.
        if (File.Exists(battery) || !File.Exists(legacy))
            return false;

        var copiedBattery = TryCopy(legacy, battery);
        TryCopy(Path.Combine(PfmeStorage.DataDirectory, LegacyMachineStateFileName), MachineStatePath(scope));
        TryCopy(CabinetLifetimeStatsStore.SidecarPath(legacy), CabinetLifetimeStatsStore.SidecarPath(battery));
        // Only the battery decides the result; the machine state and lifetime sidecar are copied
        // on a best-effort basis.
        return copiedBattery;
    }

    /// <summary>
    /// The marker file that records a scope's adoption of shared state has been done.
    /// </summary>
    public static string AdoptedMarkerPath(string scope) =>
        Path.Combine(PfmeStorage.DataDirectory, $"battery-{scope}.adopted");

    /// <summary>
    /// Runs once per profile scope: copies the shared scope's battery, machine state, lifetime counts and
    /// station batteries to this scope when it has no battery yet. A file that already exists is never
    /// touched, and the shared files are kept.
    /// </summary>
    public static bool AdoptSharedState(string sharedScope, string scope, IEnumerable<int> stationBoards)
    {
        ArgumentNullException.ThrowIfNull(stationBoards);
        // With no card program the two scopes are equal; nothing is copied and no marker is
        // written.
        if (string.Equals(sharedScope, scope, StringComparison.OrdinalIgnoreCase)) return false;
        var marker = AdoptedMarkerPath(scope);
        // The marker makes adoption run once per scope, even when nothing was copied.
        if (File.Exists(marker)) return false;

        var battery = BatteryPath(scope);
        var shared = BatteryPath(sharedScope);
        var copied = false;
        // Station batteries are adopted only together with the main battery, so a scope never gets
        // stations from one save and a host from another.
        if (!File.Exists(battery) && File.Exists(shared))
        {
            copied = TryCopy(shared, battery);
            TryCopy(MachineStatePath(sharedScope), MachineStatePath(scope));
            TryCopy(CabinetLifetimeStatsStore.SidecarPath(shared), CabinetLifetimeStatsStore.SidecarPath(battery));
            foreach (var board in stationBoards)
            {
                var own = StationBatteryPath(scope, board);
                var from = StationBatteryPath(sharedScope, board);
                TryCopy(from, own);
                TryCopy(CabinetLifetimeStatsStore.SidecarPath(from), CabinetLifetimeStatsStore.SidecarPath(own));
            }
        }

        try
        {
            File.WriteAllText(marker, copied
                ? $"Battery copied from battery-{sharedScope}.nvram, which is kept.{Environment.NewLine}"
                : $"Nothing to copy from battery-{sharedScope}.nvram.{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Retried next launch: a marker that did not take leaves the adoption undone, not lost.
        }

        return copied;
    }

    private static bool TryCopy(string source, string target)
    {
        try
        {
            // Never overwrites; a missing source is not an error.
            if (!File.Exists(source) || File.Exists(target))
                return false;
            // Without overwrite, a target created since the check throws IOException, which is
            // caught below as "not copied".
            File.Copy(source, target);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
