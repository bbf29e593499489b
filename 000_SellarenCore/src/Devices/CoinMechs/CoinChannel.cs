using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Devices.CoinMechs;

/// <summary>
/// One coin a mech accepts: the code it reports, the coin's value in pence,
/// the line it signals on, and whether it is a token.
/// </summary>
public sealed record CoinChannel(int Code, int Pence, PortBit Line, bool Token = false);
