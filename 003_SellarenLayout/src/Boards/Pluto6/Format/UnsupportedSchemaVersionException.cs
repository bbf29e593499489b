namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// The layout's schema version is newer than this build supports; the
/// message names the version found and the highest one supported.
/// </summary>
public sealed class UnsupportedSchemaVersionException(
    int found, int supported) : Exception(
    "This layout was made with a newer version of PFME, please update. " +
    $"(Its layout schema is version {found}; this build supports up to " +
    $"{supported}.)"
)
{
    /// <summary>
    /// The two numbers are exposed so callers can react without parsing the message, for example
    /// found 3 with supported 2.
    /// </summary>
    public int Found {
        get;
    } = found;

    public int Supported {
        get;
    } = supported;
}
