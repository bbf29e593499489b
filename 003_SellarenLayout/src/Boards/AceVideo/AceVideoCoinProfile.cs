namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>One coin mech: the input line it signals on, and its denomination in pence.</summary>
/// <param name="Line">The coin input line.</param>
/// <param name="Pence">The mech's own denomination in pence.</param>
public sealed record AceVideoCoinProfile(int Line, int Pence);
