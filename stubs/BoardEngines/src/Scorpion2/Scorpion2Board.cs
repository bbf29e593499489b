// Stand-in: the Scorpion 2 board's emulation (its CPU, chips and program) is an engine this project
// does not rebuild; the board keeps its state and runs no program (see StandInReelBoard).
using Sellaren.Core.Devices.Hoppers;
namespace Sellaren.Core.Boards.Scorpion2;

/// <summary>A Scorpion 2 board, as a stand-in that keeps its state and runs no program.</summary>
public sealed class Scorpion2Board : StandInReelBoard<Scorpion2Configuration>
{
    public Scorpion2Board(Scorpion2Configuration configuration)
        : base(configuration, new StandInShape
        {
            ClockHz = 2_000_000,
            RamBytes = 8192,
            SwitchColumns = 12,
            CoinColumnOffset = null,
            Reels = configuration.Reels,
            StepsPerTurn = 96,
            InitialRam = configuration.InitialRam,
            Switches = configuration.Switches,
            Fitment = configuration.Fitment,
            SampleRate = configuration.SampleRate,
            ReelPositions = null,
        })
    {
    }

    /// <summary>The payout tubes, in tube order.</summary>
    public IReadOnlyList<Hopper> Tubes => Hoppers;

    /// <summary>The YM2413 FM chip.</summary>
    public SoundChip Fm { get; } = new("YM2413");

    /// <summary>The uPD7759 sample chip.</summary>
    public SoundChip Nec { get; } = new("uPD7759");

    /// <summary>Raised when the game sets its volume pot: the attenuation (0 to 31) and the level in permille.</summary>
    public event Action<int, int>? VolumeApplied;

    /// <summary>Whether the game's own volume pot sets the output level.</summary>
    public bool UseVolumeControl
    {
        get => _useVolumeControl;
        set
        {
            _useVolumeControl = value;
            VolumeApplied?.Invoke(VolumeAttenuation, VolumePermille);
        }
    }

    /// <summary>The pot's attenuation, 0 (full) to 31 (silent).</summary>
    public int VolumeAttenuation { get; private set; }

    /// <summary>Whether the game has overridden the pot.</summary>
    public bool VolumeOverride { get; private set; }

    /// <summary>The output level in permille: full unless the pot is in use.</summary>
    public int VolumePermille => UseVolumeControl ? 1000 * (31 - VolumeAttenuation) / 31 : 1000;

    private bool _useVolumeControl;
}
