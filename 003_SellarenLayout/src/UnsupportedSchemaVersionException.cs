namespace Sellaren.Layout;
/// <summary>
/// The layout file was written by a newer SELLAREN: its schema sits above the newest this
/// build reads, and reading it down would silently lose elements it does not know.
/// </summary>
public sealed class UnsupportedSchemaVersionException : Exception
{
    /// <summary>
    /// Reports both numbers exactly as given. It does not check that found exceeds supported.
    /// </summary>
    public UnsupportedSchemaVersionException(int found, int supported)
        : base("This layout was made with a newer version of SELLAREN, please update. "
             + $"(Its layout schema is version {found}; this build supports up to {supported}.)")
    {
        Found = found;
        Supported = supported;
    }

    public int Found { get; }
    public int Supported { get; }
}
