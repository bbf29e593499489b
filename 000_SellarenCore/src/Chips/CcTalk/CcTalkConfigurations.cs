namespace Sellaren.Core.Chips.CcTalk;

/// <summary>A ccTalk hopper as fitted: its model, address, serial number and security.</summary>
public sealed record CcTalkHopperConfiguration
{
    public CcTalkHopperType Type { get; init; } = CcTalkHopperType.LargePayout;
    /// <summary>Its bus address; the first hopper answers on 3, the second on 4.</summary>
    public int Address { get; init; } = 3;
    public int SerialNumber { get; init; }
    public string? Manufacturer { get; init; }
    /// <summary>Whether each dispense command pays a single coin.</summary>
    public bool SingleCoinMode { get; init; }
    /// <summary>Whether its commands are DES-encrypted, and the key.</summary>
    public bool Des { get; init; }
    public byte[]? DesKey { get; init; }
    /// <summary>Whether it is already paired with the board, so no key exchange is needed.</summary>
    public bool Trusted { get; init; }
}

/// <summary>A ccTalk coin mech as fitted.</summary>
public sealed record CcTalkCoinMechConfiguration
{
    /// <summary>Its bus address (2, the coin acceptor's).</summary>
    public int Address { get; init; } = 2;
    public string? Manufacturer { get; init; }
    /// <summary>The coin set its channels are programmed with.</summary>
    public int CoinSet { get; init; }
    /// <summary>Its security code, as digits.</summary>
    public byte[]? Code { get; init; }
    public bool Des { get; init; }
    public byte[]? DesKey { get; init; }
    public bool Trusted { get; init; }
}

/// <summary>A ccTalk banknote validator as fitted.</summary>
public sealed record CcTalkNoteValidatorConfiguration
{
    /// <summary>Its bus address (40, the bill validator's).</summary>
    public int Address { get; init; } = 40;
    /// <summary>The validator model.</summary>
    public int Type { get; init; }
    public string? Manufacturer { get; init; }
    public byte[]? Code { get; init; }
    public bool Des { get; init; }
    public byte[]? DesKey { get; init; }
    public bool Trusted { get; init; }
}

/// <summary>The ccTalk devices a board's bus carries; an absent one is null.</summary>
public sealed record CcTalkBusConfiguration
{
    public CcTalkCoinMechConfiguration? CoinMech { get; init; }
    public CcTalkHopperConfiguration? Hopper1 { get; init; }
    public CcTalkHopperConfiguration? Hopper2 { get; init; }
    public CcTalkNoteValidatorConfiguration? NoteValidator { get; init; }
}
