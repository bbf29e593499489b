namespace Sellaren.Layout.Editing;

/// <summary>The plain-text rebind checklist a skin import leaves beside the layout it wrote, so the next
/// person to open that file sees where the face came from and what to check — the bindings and the reel
/// geometry were drawn against the source ROM. Screen-free: the dialog writes, this builds the words.</summary>
public static class SkinImportNotes
{
    /// <summary>The suffix a layout's notes file carries.</summary>
    public const string FileSuffix = ".import-notes.txt";

    /// <summary>The notes file's path for a layout file: same folder, same stem.</summary>
    public static string PathFor(string layoutPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutPath);
        // The notes keep the layout's folder and swap only its last extension. For example,
        // faces\star.layout.json gives faces\star.layout.import-notes.txt. A path with no folder
        // part comes out as a bare file name.
        return Path.Combine(Path.GetDirectoryName(layoutPath) ?? "",
            Path.GetFileNameWithoutExtension(layoutPath) + FileSuffix);
    }

    /// <summary>The notes for a finished import: where the face came from, both hashes, and the
    /// checklist. A hash that is unknown says so rather than guessing.</summary>
    public static string Build(string layoutName, string sourceFileName, string faceLabel,
        string? sourceRomSha256, string? currentRomSha256, DateTimeOffset when)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(faceLabel);
        var text = new System.Text.StringBuilder();
        text.AppendLine($"Skin import notes for {layoutName}");
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
        // The invariant culture and a fixed day-first pattern make the date read the same on any
        // machine. The time is printed in the offset it was given, not converted.
        text.AppendLine(string.Create(culture,
            $"Imported \"{faceLabel}\" from {sourceFileName} on {when:dd/MM/yyyy HH:mm}."));
        text.AppendLine();
        // A null hash prints "unknown", so the reader can tell it apart from a hash that was
        // checked.
        text.AppendLine($"Source ROM SHA-256:  {sourceRomSha256 ?? "unknown"}");
        text.AppendLine($"Current ROM SHA-256: {currentRomSha256 ?? "unknown"}");
        text.AppendLine();
        // The checklist is fixed text; it does not vary with what the import actually held.
        text.AppendLine("All layout elements, positions and artwork for the imported face have been");
        text.AppendLine("copied into this bundle. Because the source face was built for a different");
        text.AppendLine("or unconfirmed ROM, check these in the editor before using the skin:");
        text.AppendLine();
        text.AppendLine("- Lamp bindings on every lamp element.");
        text.AppendLine("- Button bindings on every button element.");
        text.AppendLine("- Reel windows, reel symbol artwork and the symbols in view per reel.");
        text.AppendLine("- Display bindings: segment, alpha and LED displays should read this");
        text.AppendLine("  machine's own readout.");
        text.AppendLine("- DIP switch defaults and the win plan.");
        text.AppendLine("- Coin channels, denominations and captions.");
        text.AppendLine("- Hopper and payout indicator bindings.");
        text.AppendLine();
        text.AppendLine("Delete this file once the layout has been checked.");
        // AppendLine ends each line with the platform's newline.
        return text.ToString();
    }
}
