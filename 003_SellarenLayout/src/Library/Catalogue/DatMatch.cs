namespace Sellaren.Layout.Library.Catalogue;

/// <summary>
/// What a measured file comes to in a catalogue: a verdict, the matched set's
/// name if any, and the candidate set names.
/// </summary>
public sealed record DatMatch(DatVerdict Verdict, string? SetName, IReadOnlyList<string> Candidates)
{
    /// <summary>A value meaning there were no ROM files to compare.</summary>
    public static DatMatch NoRomFiles { get; } = new(DatVerdict.NoRomFiles, null, []);

    /// <summary>A value meaning no set matched.</summary>
    public static DatMatch NoMatch { get; } = new(DatVerdict.NoMatch, null, []);

    /// <summary>
    /// Depends on SetName alone, so it is false for both NoRomFiles and NoMatch.
    /// </summary>
    public bool HasSet => SetName is not null;
}
