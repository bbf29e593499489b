namespace Sellaren.Core.Input;

/// <summary>The common-field numbers of a legacy FML record that say how a control takes money.</summary>
public static class FmlColumn
{
    /// <summary>The switch input a coin control is wired to.</summary>
    public const int CoinInput = 24;

    /// <summary>The control's money kind: 0 for none, 7 for a note acceptor, any other value for a coin.</summary>
    public const int CoinType = 41;
}
