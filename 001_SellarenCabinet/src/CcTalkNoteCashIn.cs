using System;
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.CoinMechs;     // ICoinAcceptor
using Sellaren.Core.Money;

namespace Sellaren.Cabinet;

/// <summary>
/// A ccTalk banknote validator as the machine's cash-in: each note the validator stacks is
/// reported as accepted, by its value in pence.
/// </summary>
public sealed class CcTalkNoteCashIn : ICoinAcceptor
{
    public event Action<int>? CoinAccepted;                       // pence accepted

    // The validator's note code for a known denomination; 0 for any other.
    public static int Code(NoteDenomination note) => note switch
    {
        NoteDenomination.Five => 1,
        NoteDenomination.Ten => 2,
        NoteDenomination.Twenty => 3,
        _ => 0,
    };

    // The value in pence of a validator note code; 0 for an unknown code.
    public static int Pence(int code) => code switch
    {
        1 => NoteDenominations.Pence(NoteDenomination.Five),
        2 => NoteDenominations.Pence(NoteDenomination.Ten),
        3 => NoteDenominations.Pence(NoteDenomination.Twenty),
        _ => 0,
    };

    /// <summary>
    /// The handler is never detached, so this object stays reachable as long as the validator does.
    /// </summary>
    public CcTalkNoteCashIn(CcTalkNoteValidator validator)
    {
        ArgumentNullException.ThrowIfNull(validator);
        // Every stacked note raises CoinAccepted, an unknown code as 0 pence; Code and Pence must
        // stay inverse for the three known notes.
        validator.NoteStacked += code => this.CoinAccepted?.Invoke(Pence(code));
    }
}
