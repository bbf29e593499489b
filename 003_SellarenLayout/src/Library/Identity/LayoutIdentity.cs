namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// One identify outcome per layout path. Fingerprint may be null.
/// </summary>
public sealed record LayoutIdentity(
	string LayoutPath,
	IdentityState State,
	string? Fingerprint,
	IReadOnlyList<string> MissingRoms,

	// Bytes still in the cloud behind this layout's roms. Zero when none of them are.
	long CloudRomBytes,

	// The machines this layout was identified to.
	IReadOnlyList<LayoutMachine> Machines);
