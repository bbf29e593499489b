namespace Sellaren.Layout.Linked;

/// <summary>Whether two boards can be chained as a linked pair, with an explanatory message.</summary>
public sealed record LinkedPairCheck(LinkedPairVerdict Verdict, string Message)
{
    /// <summary>
    /// One shared instance with an empty message. Warn and Refuse carry the explanatory text.
    /// </summary>
    public static LinkedPairCheck Allowed { get; } = new(LinkedPairVerdict.Allowed, "");

    public static LinkedPairCheck Warn(string message)
        => new(LinkedPairVerdict.AllowedWithWarning, message);

    public static LinkedPairCheck Refuse(string message)
        => new(LinkedPairVerdict.Refused, message);
}
