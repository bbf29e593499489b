using Sellaren.Layout.Arcade;

namespace Sellaren.Layout.Library;

/// <summary>What is worth <i>recording</i> about a shelf at the instant it is promoted into a saved shelf.</summary>
public sealed record LibraryShelfSeed(string Name, IReadOnlyList<string> Paths, LibraryShelfLaunch Launch)
{
	/// <summary>The seed a library-backed Arcade shelf becomes when the user saves it.</summary>
	public static LibraryShelfSeed From(ArcadeLibrary library)
	{
		// The name is trimmed, and null or blank machine paths are dropped. A null machine list
		// gives an empty path list.
		ArgumentNullException.ThrowIfNull(library);
		return new(
			library.Name.Trim(),
			(library.Machines ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList(),
			LibraryShelfLaunch.From(library));
	}
}
