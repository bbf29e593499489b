using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Core.Boards.Electromech.Netlist;

namespace Sellaren.Cabinet.Boards.Electromech;

/// <summary>
/// Finds and loads the sound effect files an electromech board's netlist names. A board with no
/// file for an effect leaves that effect silent.
/// </summary>
public static class ElectromechEffectFiles
{
    /// <summary>The shared folder the default sound effect files sit in.</summary>
    public const string DefaultSoundsFolder = "DefaultSounds";

    /// <summary>The per-tech folder an electromech's own effects sit in.</summary>
    public const string TechFolder = "ELECTRO";

    /// <summary>The effect files, in effect-number order.</summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        "MotorOn.wav", "SolenoidOn.wav", "SolenoidOff.wav", "Wiper.wav", "10pSlide.wav",
        "TokenSlide.wav", "Buzzer.wav", "BellOn.wav", "BellOff.wav", "ButtonDown.wav",
        "ButtonUp.wav", "Sounder.wav", "Meter.wav", "RelayOn.wav", "RelayOff.wav",
        "LockoutOn.wav", "LockoutOff.wav", "20pSlide.wav", "50pSlide.wav", "Stepper.wav",
        "HopperMotor1.wav", "HopperCoin1.wav", "CoinIn.wav", "CoinInSwitch.wav", "CoinInRejected.wav",
    ];

    /// <summary>
    /// What an electromech's effect files are looked for under: the set's own folder, then the
    /// <c>ELECTRO</c> folder and the shared <c>DefaultSounds</c> folder itself, found at the set's
    /// folder or the nearest one above it, or else under the given MFME folder. Only folders
    /// that exist are listed, each once.
    /// </summary>
    public static IReadOnlyList<string> SearchFolders(string? setFolder, string? mfmeFolder)
    {
        var folders = new List<string>();
        void Add(string? folder)
        {
            // Folders that don't exist are skipped. Duplicates are compared case-insensitively, so
            // one folder spelled two ways is listed once.
            if (folder != null && Directory.Exists(folder) &&
                !folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                folders.Add(folder);
        }

        // The set's own folder first, then the nearest DefaultSounds at or above it.
        Add(setFolder);
        string? shared = null;
        // The walk stops at the first DefaultSounds found or at the root, where GetDirectoryName
        // returns null. A null set folder skips it.
        for (var dir = setFolder;
             dir != null && shared == null; dir = Path.GetDirectoryName(dir))
        {
            var candidate = Path.Combine(dir, DefaultSoundsFolder);
            shared = Directory.Exists(candidate) ? candidate : null;
        }

        // Without one there, the MFME folder's DefaultSounds is used.
        shared ??= mfmeFolder != null ? Path.Combine(mfmeFolder, DefaultSoundsFolder) : null;
        // The MFME fallback may not exist; Add drops any folder that doesn't.
        if (shared != null)
        {
            // ELECTRO is listed before the shared folder. Find takes the first folder holding the
            // name, so per-tech files win over defaults.
            Add(Path.Combine(shared, TechFolder));
            Add(shared);
        }
        return folders;
    }

    /// <summary>
    /// Loads the effect files a board's netlist names, each once. An effect whose file is in
    /// none of the folders, or cannot be read, stays silent and is returned as missing.
    /// </summary>
    public static (IReadOnlyList<int> Loaded, IReadOnlyList<int> Missing) Load(
        ElectromechBoard board, IReadOnlyList<string> folders, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(folders);

        // Each part's on and off effects are collected, nulls dropped, each effect kept once, in
        // ascending order.
        var needed = board.Circuit.Netlist.Walk().SelectMany(w => (int?[])[w.Part.SoundOn, w.Part.SoundOff])
            .OfType<int>().Distinct().Order().ToList();
        var loaded = new List<int>();
        var missing = new List<int>();
        foreach (int effect in needed)
        {
            // An effect number outside Names is counted missing without a search.
            string? path = effect >= 0 && effect < Names.Count
                ? Find(folders, Names[effect])
                : null;
            short[]? samples = null;
            if (path != null)
            {
                // Only file and format errors silence an effect; any other exception propagates.
                try { samples = WavPcm.Load(path, sampleRate); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or
                    UnauthorizedAccessException or NotSupportedException)
                { samples = null; }
            }
            if (samples == null) { missing.Add(effect); continue; }
            // The samples are loaded at the output sample rate and registered at that rate.
            board.Effects.SetSample(effect, samples, sampleRate);
            loaded.Add(effect);
        }
        return (loaded, missing);
    }

    private static string? Find(IReadOnlyList<string> folders, string name)
    {
        foreach (var folder in folders)
        {
            // Names are compared case-insensitively, so a match doesn't depend on the file
            // system's case rules.
            var hit = Directory.EnumerateFiles(folder, "*.wav")
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
        }
        return null;
    }
}
