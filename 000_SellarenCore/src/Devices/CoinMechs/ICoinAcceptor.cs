namespace Sellaren.Core.Devices.CoinMechs;

/// <summary>Anything a cabinet takes money through: a coin mech, a coin drop, a note validator.</summary>
public interface ICoinAcceptor
{
    /// <summary>Raised once for each coin or note taken, with its value in pence.</summary>
    event Action<int>? CoinAccepted;
}
