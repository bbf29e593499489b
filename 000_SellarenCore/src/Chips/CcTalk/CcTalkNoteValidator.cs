namespace Sellaren.Core.Chips.CcTalk;

/// <summary>
/// A ccTalk banknote validator: a note offered by its code (1 for £5, 2 for
/// £10, 3 for £20) is stacked unless the board has inhibited it.
/// </summary>
public sealed class CcTalkNoteValidator(CcTalkNoteValidatorConfiguration configuration)
    : CcTalkDevice(configuration.Address, configuration.Manufacturer, 0, configuration.DesKey)
{
    private const int StackedCounter = 12;

    /// <summary>The validator as fitted.</summary>
    public CcTalkNoteValidatorConfiguration Configuration { get; } = configuration;

    /// <summary>Raised for each note stacked, with its code.</summary>
    public event Action<int>? NoteStacked;

    /// <summary>Whether the board has inhibited it, so every note is returned.</summary>
    public bool Inhibited { get; set; }

    /// <summary>How many notes it has stacked this run.</summary>
    public long NotesStacked { get; private set; }

    /// <summary>Offers a note by its code; false when it is returned.</summary>
    public bool InsertNote(int code)
    {
        if (Inhibited || code is < 1 or > 3)
        {
            return false;
        }
        NotesStacked++;
        SetCounter(StackedCounter, Counter(StackedCounter) + 1);
        NoteStacked?.Invoke(code);
        return true;
    }
}
