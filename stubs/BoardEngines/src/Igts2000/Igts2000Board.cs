// Stand-in: the IGT S2000 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Igts2000;

/// <summary>An IGT S2000 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Igts2000Board : StandInReelBoard<Igts2000Configuration>
{
    public Igts2000Board(Igts2000Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 16_000_000,
            RamBytes = 0x100000,
            SwitchColumns = 16,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = null,
            SampleRate = configuration.SampleRate,
            ReelPositions = configuration.ReelPositions,
        })
    {
    }

    /// <summary>The channel the coin drop pulses.</summary>
    public const int CoinInput = 112;

    /// <summary>Drops one coin of the cabinet's size: the coin channel closes for 50 ms.</summary>
    public bool InsertCoin()
    {
        PulseInput(CoinInput, ClockHz / 20);
        return true;
    }

    /// <summary>The serial EEPROM's contents.</summary>
    public byte[] Eeprom { get; } = new byte[2048];

    /// <summary>The hopper.</summary>
    public Hopper Hopper { get; } = new(new HopperSettings(100, 500, 200, 180, 120, 25, 16_000, HopperBooking.BeamExit, null));

    /// <summary>Puts the EEPROM back from a saved image.</summary>
    public void LoadEeprom(ReadOnlySpan<byte> image)
    {
        Array.Clear(Eeprom);
        image[..Math.Min(image.Length, Eeprom.Length)].CopyTo(Eeprom);
    }
}
