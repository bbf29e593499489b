namespace Sellaren.Layout.Import;

/// <summary>
/// Scoped, async-local collection of every <see cref="FmlImport"/> decoded while it is
/// active — how a caller harvests the per-scene reports without reaching back into the
/// <c>.fml</c> → element pipeline again. Disposing restores any enclosing
/// capture, so captures nest (and stay correct under concurrent callers).
/// </summary>
public sealed class FmlImportCapture : IDisposable
{
    /// <summary>
    /// AsyncLocal gives each async flow its own innermost capture, and a value set inside an
    /// awaited child call does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<FmlImportCapture?> Current = new();
    private readonly List<FmlImport> _imports = new();
    private readonly FmlImportCapture? _outer;

    private FmlImportCapture(FmlImportCapture? outer) => _outer = outer;

    /// <summary>The captured imports, in decode order. Populated only while the capture is the
    /// innermost active one (i.e. until <see cref="Dispose"/>).</summary>
    public IReadOnlyList<FmlImport> Imports => _imports;

    /// <summary>Begins a capture (nesting under any already-active one).</summary>
    public static FmlImportCapture Begin()
    {
        // Keep the current capture as the outer one before replacing it, so Dispose can restore
        // it.
        var capture = new FmlImportCapture(Current.Value);
        Current.Value = capture;
        return capture;
    }

    /// <summary>Ends the capture, restoring the enclosing one.</summary>
    public void Dispose()
    {
        // This restores only while this capture is still innermost, so out-of-order or repeated
        // disposal leaves the active capture alone.
        if (ReferenceEquals(Current.Value, this)) Current.Value = _outer;
    }

    // Records into the innermost active capture (no-op outside one).
    internal static void Record(FmlImport import) => Current.Value?._imports.Add(import);
}
