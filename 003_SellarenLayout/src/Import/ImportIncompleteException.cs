namespace Sellaren.Layout.Import;

/// <summary>
/// A stored layout is missing something the renderer needs — not that the file failed to parse.
/// </summary>
/// <remarks>
/// <para><see cref="InvalidDataException"/> means the bytes are bad; this marks a file that reads but holds
/// nothing the renderer could draw, so it is not reported as a broken file.</para>
/// </remarks>
public class ImportIncompleteException : Exception
{
    /// <summary>
    /// Use this when a file reads but gives the renderer nothing to draw, so it is not reported as
    /// a parse failure.
    /// </summary>
    public ImportIncompleteException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the failure that revealed the gap as InnerException.
    /// </summary>
    public ImportIncompleteException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
