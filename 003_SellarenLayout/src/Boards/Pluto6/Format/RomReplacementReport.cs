using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// What a different game program image means on a package's glass.
/// The same lesson the mismatch lightbox taught, in plain terms.
/// </summary>
public sealed record RomReplacementReport
{
    /// <summary>What the layout was drawn against.</summary>
    public required string DesignedFor { get; init; }

    /// <summary>What it is running here.</summary>
    public required string BoundTo { get; init; }

    /// <summary>Every distinct lamp name the layout binds.</summary>
    public required IReadOnlyList<string> LampsUsed { get; init; }

    /// <summary>Lamp names the running program does not have.</summary>
    public required IReadOnlyList<string> MissingLamps { get; init; }

    /// <summary>Every distinct input name the layout's buttons press.</summary>
    public required IReadOnlyList<string> ButtonsUsed { get; init; }

    /// <summary>Switches the running program does not have.</summary>
    public required IReadOnlyList<string> MissingButtons { get; init; }

    /// <summary>How many reel windows the layout draws.</summary>
    public required int ReelWindows { get; init; }

    /// <summary>How many reels the running program drives.</summary>
    public required int ProgramReels { get; init; }

    /// <summary>True when the package's plug fitment named keys
    /// the new program does not take.</summary>
    public required bool FitmentDropped { get; init; }

    /// <summary>True when there was no record to read and one was
    /// mined from the image.</summary>
    public required bool RecordAuthored { get; init; }

    /// <summary>Lamps that are bound and present.</summary>
    public int LampsPresent => LampsUsed.Count - MissingLamps.Count;

    /// <summary>Buttons that are bound and present.</summary>
    public int ButtonsPresent => ButtonsUsed.Count - MissingButtons.Count;

    /// <summary>
    /// Compares a manifest with the running program's own tables.
    /// <paramref name="store"/> supplies those tables; pass an empty
    /// store to get the worst case report.
    /// </summary>
    public static RomReplacementReport Compute(
        LayoutManifest manifest,
        string imageSha256,
        ProgramRecordStore store,
        string designedFor,
        string boundTo,
        bool fitmentDropped,
        bool recordAuthored)
    {
        // Only the manifest and store are checked here. The overload below checks its own
        // arguments again because it can also be called directly.
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(store);
        return Compute(
            manifest,
            CabinetLampCatalog.ForImage(imageSha256, store).Keys,
            CabinetInputCatalog.ForImage(imageSha256, store).Keys,
            CabinetReelCatalog.ForImage(imageSha256, store).Count,
            designedFor,
            boundTo,
            fitmentDropped,
            recordAuthored);
    }

    /// <summary>
    /// The same comparison against the running program's own names.
    /// Addressed lamps count as present; the catalog declares what they
    /// mean and the fault lights answer the rest.
    /// </summary>
    public static RomReplacementReport Compute(
        LayoutManifest manifest,
        IEnumerable<string> lampNames,
        IEnumerable<string> inputNames,
        int reelCount,
        string designedFor,
        string boundTo,
        bool fitmentDropped,
        bool recordAuthored)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(lampNames);
        ArgumentNullException.ThrowIfNull(inputNames);
        // Ignoring case lets a layout name match the program's name whatever its casing. Duplicate
        // names in the program's tables collapse here.
        var lamps = new HashSet<string>(lampNames,
            StringComparer.OrdinalIgnoreCase);
        var inputs = new HashSet<string>(inputNames,
            StringComparer.OrdinalIgnoreCase);
        var lampsUsed = Distinct(LayoutLampBindings.Of(manifest));
        var buttonsUsed = Distinct(InputNamesUsed(manifest));
        // Counts distinct reel indices, not window elements. Windows on reels 0, 0 and 1 give
        // ReelWindows 2, so a reel drawn twice is not mistaken for an extra reel.
        var windows = manifest.Elements
            .OfType<ReelWindowElement>()
            .Select(window => window.ReelIndex)
            .Distinct()
            .Count();
        // Names that parse as lamp addresses are never reported missing, so LampsPresent counts
        // them as present. Example: 40 names used, 3 unknown to the program and 2 of those are
        // addresses, so MissingLamps holds 1 and the summary reads "39 of 40".
        return new RomReplacementReport
        {
            DesignedFor = designedFor,
            BoundTo = boundTo,
            LampsUsed = lampsUsed,
            MissingLamps = lampsUsed
                .Where(name => !lamps.Contains(name)
                    && !LampAddress.IsAddress(name))
                .ToList(),
            ButtonsUsed = buttonsUsed,
            MissingButtons = buttonsUsed
                .Where(name => !inputs.Contains(name))
                .ToList(),
            ReelWindows = windows,
            ProgramReels = reelCount,
            FitmentDropped = fitmentDropped,
            RecordAuthored = recordAuthored,
        };
    }

    /// <summary>The sentences the loader shows.</summary>
    public string Summary()
    {
        var builder = new StringBuilder();
        builder.Append("Designed for ").Append(DesignedFor)
            .Append("; now running ").Append(BoundTo).Append('.');
        // Each later section opens with its own line break, so the summary has no leading or
        // trailing newline.
        builder.AppendLine()
            .Append("Lamps: ").Append(LampsPresent)
            .Append(" of ").Append(LampsUsed.Count)
            .Append(" names this layout uses exist in the new program.");
        // The list of names is added only when at least one is missing, so a full match ends the
        // line after the count.
        if (MissingLamps.Count > 0)
        {
            builder.Append(" These stay dark: ")
                .Append(string.Join(", ", MissingLamps)).Append('.');
        }
        builder.AppendLine()
            .Append("Buttons: ").Append(ButtonsPresent)
            .Append(" of ").Append(ButtonsUsed.Count)
            .Append(" switches this layout presses exist in the new program.");
        if (MissingButtons.Count > 0)
        {
            builder.Append(" These are dead: ")
                .Append(string.Join(", ", MissingButtons)).Append('.');
        }
        // The singular is used only for exactly one. Zero reads "0 windows".
        builder.AppendLine()
            .Append("Reels: the layout draws ").Append(ReelWindows)
            .Append(ReelWindows == 1 ? " window" : " windows")
            .Append(" and the program drives ").Append(ProgramReels)
            .Append(ProgramReels == 1 ? " reel." : " reels.");
        // Equal counts add no further sentence.
        if (ReelWindows > ProgramReels)
        {
            builder.Append(" The extra windows stay empty.");
        }
        else if (ProgramReels > ReelWindows)
        {
            builder.Append(" The extra reels are not shown.");
        }
        if (FitmentDropped)
        {
            builder.AppendLine()
                .Append("The plug fitment named keys the new program does not accept, so it was ")
                .Append("dropped; the program's own recorded keys are fitted instead.");
        }
        if (RecordAuthored)
        {
            builder.AppendLine()
                .Append("PFME had never seen this program, so a starter record was mined from ")
                .Append("the image; its lamp and button names may be bare line numbers until the machine ")
                .Append("is brought up.");
        }
        builder.AppendLine()
            .Append("Close relatives (a Deluxe, a later version, another stake) usually run with ")
            .Append("a few dark lamps. A different game boots, but the glass is wrong.");
        return builder.ToString();
    }

    /// <summary>
    /// Yields names in manifest order with repeats, and Distinct removes them afterwards. Buttons
    /// with an empty input are skipped as well, so they never appear as dead switches.
    /// </summary>
    private static IEnumerable<string> InputNamesUsed(LayoutManifest manifest)
    {
        // A coin or note button repeats its module input on every
        // module, and PFME wires that edge once per machine; counting
        // each module's copy as a missing switch would be a lie.
        return manifest.Elements.OfType<ButtonElement>()
            .Where(button => button.CoinChannel is null
                && button.CoinPence is null
                && button.NotePence is null
                && button.Input.Length > 0)
            .Select(button => button.Input);
    }

    /// <summary>
    /// Keeps the first spelling of each name in its original order and drops empty names. "Reel1"
    /// and "REEL1" count once, so LampsUsed and ButtonsUsed never hold case variants.
    /// </summary>
    private static List<string> Distinct(IEnumerable<string> names)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();
        foreach (var name in names)
        {
            if (name.Length > 0 && seen.Add(name))
            {
                kept.Add(name);
            }
        }
        return kept;
    }
}
