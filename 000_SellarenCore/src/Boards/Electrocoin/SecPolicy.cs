namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>The handshake a game holds with its security (SEC) receiver.</summary>
public enum SecPolicy
{
    /// <summary>No receiver; nothing answers the game's handshake.</summary>
    None,
    /// <summary>The first protocol: the receiver counts money only.</summary>
    Protocol1,
    /// <summary>The fifth protocol: the receiver also takes the data pak's reports.</summary>
    Protocol5,
}
