namespace Sellaren.Layout.Import;

/// <summary>A layout format from another emulator that the book can open directly.</summary>
public interface IImportPlatform
{
    /// <summary>The board a file for this platform configures.</summary>
    string Board { get; }

    /// <summary>The extensions this platform identifies, lower case with the dot.</summary>
    IReadOnlyList<string> Extensions { get; }

    /// <summary>Imports the layout a file holds.</summary>
    LayoutBundle Import(Stream stream);

    /// <summary>The name of the source a file was made from, or <c>null</c>.</summary>
    string? SourceName => null;

    /// <summary>Whether a file's manifest names this platform's board, whatever the extension.</summary>
    bool ClaimsManifest(System.Text.Json.JsonElement manifest) => false;

    /// <summary>The file imported, with what was refused on the way, in one read.</summary>
    (LayoutBundle Bundle, ImportNotes Notes) ImportWithNotes(Stream stream) => (Import(stream), ImportNotes.None);

    /// <summary>Whether the book brings a file's companion in when opening it.</summary>
    bool SelfContainsOnOpen => false;

    /// <summary>Brings a file's companion into the bundle; by default the bundle as it is.</summary>
    Task<LayoutBundle> SelfContainAsync(LayoutBundle bundle, string sourcePath, IMissingFileLocator locator) => Task.FromResult(bundle);
}
