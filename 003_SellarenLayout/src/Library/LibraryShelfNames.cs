using Sellaren.Layout.Library.Query;

namespace Sellaren.Layout.Library;

/// <summary>What a shelf may be called — empty, long, or taken already — or the reason it may not.</summary>
public static class LibraryShelfNames
{
    /// <summary>The longest a shelf's name may be.</summary>
    public const int MaxLength = 60;

    /// <summary>Null if the name, trimmed, can be used, or the reason it cannot.</summary>
    public static string? Validate(string? name, IEnumerable<string> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);

        // A null name is treated as empty and gets the "Give the shelf a name." reason.
        var trimmed = name?.Trim() ?? string.Empty;

        if (trimmed.Length == 0)
        {
            return "Give the shelf a name.";
        }

        // Measured after trimming, so surrounding spaces never count toward the 60.
        if (trimmed.Length > MaxLength)
        {
            return $"A shelf name can be up to {MaxLength} characters.";
        }

        // A built-in's name cannot be shadowed by a shelf of yours.
        if (LibraryShelves.BuiltIn.Any(s => string.Equals(s.Label, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return $"\"{trimmed}\" is a built-in shelf. Choose another name.";
        }

        // Taken names are trimmed and compared ignoring case, so " Favourites" blocks
        // "favourites". A null entry never matches, because the trimmed name is non-empty by now.
        if (taken.Any(t => string.Equals(t?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return $"You already have a shelf called \"{trimmed}\".";
        }

        return null;
    }
}
