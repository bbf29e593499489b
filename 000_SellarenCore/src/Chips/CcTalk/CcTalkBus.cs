namespace Sellaren.Core.Chips.CcTalk;

/// <summary>The ccTalk devices one board's bus carries, built from its configuration.</summary>
public sealed class CcTalkBus
{
    /// <param name="configuration">The devices fitted.</param>
    /// <param name="penceByCode">The coin mech's channel codes and the pence each is worth.</param>
    public CcTalkBus(CcTalkBusConfiguration configuration, IReadOnlyDictionary<int, int> penceByCode)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(penceByCode);
        CoinMech = configuration.CoinMech is { } mech ? new CcTalkCoinMech(mech, penceByCode) : null;
        Hopper1 = configuration.Hopper1 is { } first ? new CcTalkHopper(first) : null;
        Hopper2 = configuration.Hopper2 is { } second ? new CcTalkHopper(second) : null;
        NoteValidator = configuration.NoteValidator is { } notes ? new CcTalkNoteValidator(notes) : null;
        Devices = new CcTalkDevice?[] { CoinMech, Hopper1, Hopper2, NoteValidator }.OfType<CcTalkDevice>().ToArray();
    }

    public CcTalkCoinMech? CoinMech { get; }

    public CcTalkHopper? Hopper1 { get; }

    public CcTalkHopper? Hopper2 { get; }

    public CcTalkNoteValidator? NoteValidator { get; }

    /// <summary>Every device fitted, in the order above.</summary>
    public IReadOnlyList<CcTalkDevice> Devices { get; }
}
