using System.Text.RegularExpressions;
using Sellaren.Layout.Library.Facts;

namespace Sellaren.Layout.Library.Catalogue;

/// <summary>
/// Reads a catalogue set's name, "Title (Maker) (tag) [tag]": the title is what stands before the first
/// bracket, the first parenthesised tag credits the maker, and the others are kept in order.
/// </summary>
public static partial class DatSetName
{
    /// <summary>A set name taken apart.</summary>
    public sealed record Parts(string Title, string? Maker, IReadOnlyList<string> Tags, bool IsClub);

    /// <summary>The title, maker, tags and club flag a set's name carries.</summary>
    public static Parts Parse(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var brackets = Bracket().Matches(name);
        // With no bracket the whole name is the title.
        var title = NameTokens.Tidy(brackets.Count > 0 ? name[..brackets[0].Index] : name);
        string? maker = null;
        var tags = new List<string>();
        foreach (Match m in brackets)
        {
            var text = m.Groups["t"].Value.Trim();
            if (text.Length == 0) continue;
            if (maker is null && m.Value[0] == '(') maker = text;
            else tags.Add(text);
        }
        return new Parts(title.Length > 0 ? title : name.Trim(), maker, tags, NameTokens.IsClub(name));
    }

    [GeneratedRegex(@"\((?<t>[^)]*)\)|\[(?<t>[^\]]*)\]", RegexOptions.CultureInvariant)]
    private static partial Regex Bracket();
}
