using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>Knowledge of the installed set that the layout shim does not carry itself: the
/// sections of its <c>.fml</c> and the reel opto profiles read from it.</summary>
public sealed record ImpactLayoutOptions(FmlSections? Sections, IReadOnlyList<FmlReelOptoProfile> ReelOptos)
{
    /// <summary>Reads the encrypted <c>.fml</c> that the GAM's <c>Layout</c> field names and
    /// takes its sections and reel opto profiles. An unreadable or absent <c>.fml</c> yields
    /// empty options.</summary>
    public static ImpactLayoutOptions FromGam(string gamPath)
    {
        ArgumentNullException.ThrowIfNull(gamPath);

        ImpactLayoutOptions empty = new(Sections: null, ReelOptos: []);
        GamFile gam = GamFile.Load(gamPath);
        // A GAM without a Layout field skips the lookup; a null path either way gives empty
        // options.
        string? fml = gam.Layout is { } layout
            ? SetFolder.Find(gamPath, layout)
            : null;
        if (fml is null)
        {
            return empty;
        }

        byte[] bytes = File.ReadAllBytes(fml);
        // Checked before decrypting so that a file in another format returns empty without
        // reaching the decryptor.
        if (!EclFmlDecryptor.IsEclContainer(bytes))
        {
            return empty;
        }

        // Anything malformed degrades to empty options rather than to a crash in a
        // best-effort identity read: a decryptor failure or a mis-sized container is
        // never worth failing the layout shim over.
        try
        {
            byte[] plaintext = new EclFmlDecryptor().Decrypt(bytes);
            FmlSections sections = FmlSections.Read(plaintext);

            // The window is clamped to what remains: 100 bytes with End at 60 gives 40 bytes. If
            // End lies past the end, the length is negative, and the ArgumentOutOfRangeException
            // that follows is caught below as an ArgumentException.
            ReadOnlySpan<byte> afterFruit = plaintext.AsSpan(
                sections.End,
                Math.Min(64, plaintext.Length - sections.End));
            // With the marker present, the sections are kept but no records are parsed, so no reel
            // optos come back.
            if (afterFruit.IndexOf("TPF0"u8) >= 0)
            {
                return new(sections, []);
            }

            IReadOnlyList<FmlRecord> records =
                FmlStreamReader.Read(plaintext, sections.End, ImpactFmlBinding.ExtraCommon);

            FmlReelOptoProfile[] reel = [.. FmlReelOptoProfile.FromRecords(records, 6)
                .Select(ClassWindow)];

            return new ImpactLayoutOptions(sections, reel);
        }
        catch (Exception e) when (
            e is InvalidDataException or NotSupportedException or System.Security.Cryptography.CryptographicException
                or IndexOutOfRangeException or ArgumentException)
        {
            return empty;
        }
    }

    /// <summary>
    /// This replaces whatever window was read: opto type 1 gets 4 to 8, every other type 6 to 8,
    /// and all other fields carry over unchanged.
    /// </summary>
    public static FmlReelOptoProfile ClassWindow(FmlReelOptoProfile opto)
    {
        ArgumentNullException.ThrowIfNull(opto);
        return opto with
        {
            IndexStart = opto.OptoType == 1 ? 4 : 6,
            IndexEnd = 8,
        };
    }
}
