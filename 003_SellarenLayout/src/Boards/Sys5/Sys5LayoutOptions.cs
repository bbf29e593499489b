using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Sellaren.Core.Boards.Sys5;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>
/// What the layout reads out of a game's own .GAM/.FML: the per-combination reel/opto tables and
/// the sound chip selection.
/// </summary>
public sealed record Sys5LayoutOptions(IReadOnlyList<FmlReelOptoProfile> ReelOptos)
{
    /// <summary>The FML section holding the sound-board select (the first SOUND_SELECT word).</summary>
    public const uint SoundSection = 38;

    /// <summary>The sound chip the FML selects, if any.</summary>
    public Sys5SoundChip? SoundChip { get; init; }

    /// <summary>
    /// Reads both out of a layout set's .GAM/.FML. A set without a readable FML, or whose FML
    /// holds a component layout, yields neither.
    /// </summary>
    public static Sys5LayoutOptions FromGam(string gamPath)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        var none = new Sys5LayoutOptions([]);
        var gam = GamFile.Load(gamPath);
        // A GAM naming no layout, or whose layout file isn't found in its set, yields the empty
        // options.
        string? fmlPath = gam.Layout is { } layout ? SetFolder.Find(gamPath, layout) : null;
        if (fmlPath is null)
        {
            return none;
        }

        byte[] file = File.ReadAllBytes(fmlPath);
        // Only an ECL container is decrypted. Any other file yields the empty options rather than
        // an exception.
        if (!EclFmlDecryptor.IsEclContainer(file))
        {
            return none;
        }

        // Only the exception types listed below are swallowed; any other still propagates.
        try
        {
            byte[] stream = new EclFmlDecryptor().Decrypt(file);
            FmlSections sections = FmlSections.Read(stream);
            // Looks at no more than 64 bytes past the sections. An End beyond the stream gives a
            // negative length, and the resulting ArgumentOutOfRangeException is caught below as an
            // ArgumentException.
            if (stream.AsSpan(sections.End, Math.Min(64, stream.Length - sections.End)).IndexOf("TPF0"u8) >= 0)
            {
                // A component layout: no reel/opto records to read.
                return none;
            }

            return new Sys5LayoutOptions(
                FmlReelOptoProfile.FromRecords(FmlStreamReader.Read(stream, sections.End), 8))
                { SoundChip = SoundChipOf(sections) };
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or CryptographicException or IndexOutOfRangeException or ArgumentException)
        {
            return none; // A blank reel map beats refusing to load.
        }
    }

    /// <summary>
    /// The sound chip from the FML's SOUND_SELECT word: 0 is G003, 1 is G301, and any other value
    /// leaves the sound board off.
    /// </summary>
    public static Sys5SoundChip? SoundChipOf(FmlSections sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        return sections.Int(SoundSection) switch
        {
            0 => Sys5SoundChip.G003,
            1 => Sys5SoundChip.G301,
            _ => null,
        };
    }
}
