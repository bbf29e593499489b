namespace Sellaren.Core.Boards.Pluto6.Ui;

/// <summary>
/// The order lamp references are listed in: case ignored, and runs of digits compared as numbers,
/// so <c>lamp2.10</c> follows <c>lamp2.9</c> and <c>reel-10</c> follows <c>reel-2</c>.
/// </summary>
public sealed class LampReferenceOrder : IComparer<string>
{
    private LampReferenceOrder()
    {
    }

    /// <summary>The one comparer.</summary>
    public static IComparer<string> Comparer { get; } = new LampReferenceOrder();

    public int Compare(string? x, string? y)
    {
        if (x is null || y is null)
        {
            return x is null ? (y is null ? 0 : -1) : 1;
        }

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int startX = i, startY = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                var digitsX = x.AsSpan(startX, i - startX).TrimStart('0');
                var digitsY = y.AsSpan(startY, j - startY).TrimStart('0');
                var byNumber = digitsX.Length != digitsY.Length
                    ? digitsX.Length.CompareTo(digitsY.Length)
                    : digitsX.SequenceCompareTo(digitsY);
                if (byNumber != 0) return byNumber;
                continue;
            }

            var byChar = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
            if (byChar != 0) return byChar;
            i++;
            j++;
        }

        var byLength = (x.Length - i).CompareTo(y.Length - j);
        return byLength != 0 ? byLength : string.CompareOrdinal(x, y);
    }
}
