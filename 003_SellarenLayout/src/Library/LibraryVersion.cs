using Sellaren.Layout.Library.Identity;

namespace Sellaren.Layout.Library;

/// <summary>One group of layouts as one value.</summary>
public sealed record LibraryVersion
{
	public required string Key { get; init; }

	/// <summary>The fingerprint this version is grouped under, if any.</summary>
	public string? Fingerprint { get; init; }

	/// <summary>
	/// Must not be empty, because IdentityState and MissingRoms read index 0 and CloudRomBytes
	/// takes Max. With includeArchive false, two archive copies plus one other count as 1, so that
	/// group is not a duplicate.
	/// </summary>
	public required IReadOnlyList<LibraryEntry> Layouts { get; init; }

	/// <summary>The version's first layout, the one it opens with.</summary>
	public LibraryEntry Default => Layouts[0];

	public required ResolvedFields Fields { get; init; }

	/// <summary>
	/// Read from Fields on every access, so these values always match Fields.
	/// </summary>
	public int? JackpotPence => Fields.JackpotPence;

	public string? JackpotLabel => Fields.JackpotLabel;

	/// <summary>The group's identity, taken from its first layout.</summary>
	public IdentityState IdentityState => Layouts[0].IdentityState;

	/// <summary>The missing ROM names, taken from the group's first layout.</summary>
	public IReadOnlyList<string> MissingRoms => Layouts[0].MissingRoms;

	/// <summary>The largest cloud ROM byte count among the group's layouts.</summary>
	public long CloudRomBytes => Layouts.Max(l => l.CloudRomBytes);

	/// <summary>Two or more copies, counting archive copies only when asked.</summary>
	public bool IsDuplicate(bool countZips = false) => Layouts.Count(l => countZips || !l.IsArchive) >= 2;
}
