namespace Sellaren.WinUI;

// Sentence assembly: joins owned values into the text that localized templates compose.
internal static class Sentences
{
    // "a, b and c" with one item per name. No Oxford comma.
    public static string List(IReadOnlyList<string> names)
    {
        // Empty input gives an empty string, one name comes back unchanged, and two give "a and
        // b".
        ArgumentNullException.ThrowIfNull(names);
        return names.Count switch
        {
            0 => string.Empty,
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1],
        };
    }
}
