namespace Sellaren.Layout.Import.Fml;

/// <summary>Holds an import up against the description the SelriDor project that built the layout wrote of it.</summary>
public static class SelriDorLayoutSettings
{
    /// <summary>
    /// The import, with its report noting where the reconstruction and the description disagree on how
    /// many components the layout has, and on the layout's name.
    /// </summary>
    public static FmlImport Apply(FmlImport import, SelriDorGenerated generated, IFmlBoardBinding board)
    {
        ArgumentNullException.ThrowIfNull(import);
        ArgumentNullException.ThrowIfNull(generated);
        ArgumentNullException.ThrowIfNull(board);
        int described = generated.Count >= 0 ? generated.Count : generated.Objects.Count;
        int components = generated.Objects.Count(o => o.Component is not null);
        import.Report.Note(described == import.Components.Count || components == import.Components.Count
            ? $"SelriDor sidecar: {described} objects, matching the {import.Components.Count} components read"
            : $"SelriDor sidecar: {described} objects described, {import.Components.Count} components read");
        if (generated.Layout.TryGetValue("game", out var game) && game.ValueKind == System.Text.Json.JsonValueKind.String
            && !string.Equals(game.GetString(), import.Name, StringComparison.OrdinalIgnoreCase))
        {
            import.Report.Note($"SelriDor sidecar: built as \"{game.GetString()}\"");
        }

        return import;
    }
}
