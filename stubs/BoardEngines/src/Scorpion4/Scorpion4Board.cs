// Stand-in: the Scorpion 4 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.Hoppers;

namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>A Scorpion 4 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Scorpion4Board : StandInReelBoard<Scorpion4Configuration>
{
    public Scorpion4Board(Scorpion4Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 16_670_000,
            RamBytes = 65536,
            SwitchColumns = 17,
            Reels = configuration.Reels,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = configuration.Fitment,
            SampleRate = configuration.SampleRate,
            ReelPositions = configuration.ReelPositions,
        })
    {
        NoteValidator = configuration.NoteValidator is { } notes ? new CcTalkNoteValidator(notes) : null;
        PayUnit = HopperById("payUnit") is { } first ? new Scorpion4PayUnit(first) : null;
        PayUnit2 = HopperById("payUnit2") is { } second ? new Scorpion4PayUnit(second) : null;
    }

    /// <summary>The parallel hoppers, where fitted.</summary>
    public Hopper? Hopper1 => HopperById("hopper1");
    public Hopper? Hopper2 => HopperById("hopper2");

    /// <summary>The ccTalk pay units, where fitted.</summary>
    public Scorpion4PayUnit? PayUnit { get; }
    public Scorpion4PayUnit? PayUnit2 { get; }

    /// <summary>The ccTalk note validator, where fitted.</summary>
    public CcTalkNoteValidator? NoteValidator { get; }

    /// <summary>Puts a note of validator code <paramref name="code"/> in; false with no validator or a refused note.</summary>
    public bool InsertNote(int code) => NoteValidator?.InsertNote(code) ?? false;
}

/// <summary>A ccTalk pay unit: the hopper it drives.</summary>
public sealed class Scorpion4PayUnit(Hopper hopper)
{
    public Hopper Hopper { get; } = hopper;
}
