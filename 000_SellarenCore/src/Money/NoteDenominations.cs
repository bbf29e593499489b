using System.Globalization;

namespace Sellaren.Core.Money;

/// <summary>What each <see cref="NoteDenomination"/> is worth and how it is named.</summary>
public static class NoteDenominations
{
    /// <summary>The note's value in pence.</summary>
    public static int Pence(NoteDenomination note) => (int)note;

    /// <summary>The note as a player reads it: "£5", "£10", "£20".</summary>
    public static string Label(NoteDenomination note)
        => "£" + (Pence(note) / 100).ToString(CultureInfo.InvariantCulture);
}
