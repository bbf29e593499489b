namespace Sellaren.Layout.Bundles;

/// <summary>
/// A programme whose profile could not be found.
/// </summary>
public sealed class ProgramProfileMissingException : ProgramLayoutException
{
    /// <summary>
    /// The message is passed through unchanged. Handlers of ProgramLayoutException catch this too.
    /// </summary>
    public ProgramProfileMissingException(string message) : base(message)
    {
    }
}
