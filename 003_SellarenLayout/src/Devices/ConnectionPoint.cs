using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Layout.Devices;

/// <summary>One socket on a cabinet: a role it plays and which way its circuit runs.</summary>
/// <remarks>
/// The available points are how a cabinet's real counts reach the editor — a
/// game with sixteen lamps and four switches offers those sockets and no others.
/// </remarks>
public sealed record ConnectionPoint(string Role, string Name, ConnectionDirection Direction, string Description, bool Shared = false);
