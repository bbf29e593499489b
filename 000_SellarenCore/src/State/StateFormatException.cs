namespace Sellaren.Core.State;

/// <summary>A captured machine state that is not in a format this build can restore; it is refused, never loaded.</summary>
public sealed class StateFormatException : Exception
{
    public StateFormatException(string message) : base(message)
    {
    }

    public StateFormatException(string message, Exception inner) : base(message, inner)
    {
    }
}
