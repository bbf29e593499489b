namespace Sellaren.Layout.Import;

/// <summary>Finds a file a layout needs that is neither inside it nor beside it, usually by asking the user.</summary>
public interface IMissingFileLocator
{
    /// <summary>The path of the file found for <paramref name="file"/>, or null when none was given.</summary>
    /// <param name="problem">Why an earlier answer was refused, or null on the first ask.</param>
    Task<string?> LocateAsync(MissingFile file, string? problem);
}
