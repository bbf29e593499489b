namespace Sellaren.Layout.Bundles;

/// <summary>A good game set whose layout has no programme support.</summary>
public sealed class UnsupportedBoardException : Exception
{
    /// <summary>
    /// This derives from Exception directly, so handlers of ProgramLayoutException do not catch it.
    /// </summary>
    public UnsupportedBoardException(string message) : base(message) { }
}
