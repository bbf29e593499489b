// Stand-in: the Adder 5 (a Scorpion 5 main board and a two-screen video card) is an engine this
// project does not rebuild; the main board keeps its state and runs no program, and the card's
// screens stay black (see StandInReelBoard).
using Sellaren.Core.Boards.Scorpion5;

namespace Sellaren.Core.Boards.Adder5;

/// <summary>An Adder 5: its Scorpion 5 main board and its video card.</summary>
public sealed class Adder5Board : ICoinBoard
{
    public Adder5Board(Adder5Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Configuration = configuration;
        Main = new Scorpion5Board(configuration.Main);
        var (w1, h1) = Adder5Screens.Size(configuration.Screen1Orientation);
        var (w2, h2) = Adder5Screens.Size(configuration.Screen2Orientation);
        Card = new Adder5VideoCard(new Adder5VideoChip(VideoFrame.Black(w1, h1, 0)), new Adder5VideoChip(VideoFrame.Black(w2, h2, 0)));
    }

    public Adder5Configuration Configuration { get; }

    /// <summary>The Scorpion 5 main board.</summary>
    public Scorpion5Board Main { get; }

    /// <summary>The video card and its two chips.</summary>
    public Adder5VideoCard Card { get; }

    public long ClockHz => Main.ClockHz;
    public long Cycles => Main.Cycles;
    public int SwitchColumns => Main.SwitchColumns;
    public bool CoinLockout => Main.CoinLockout;
    public long HopperCoinsPaid => Main.HopperCoinsPaid;
    public ReadOnlySpan<byte> Nvram => Main.Nvram;
    public int Step() => Main.Step();
    public void Run(long cycles) => Main.Run(cycles);
    public void Reset() => Main.Reset();
    public CabinetSnapshot Snapshot() => Main.Snapshot();
    public byte Switches(int column) => Main.Switches(column);
    public void SetSwitches(int column, byte levels) => Main.SetSwitches(column, levels);
    public bool InsertCoin(int pence) => Main.InsertCoin(pence);
}

/// <summary>The Adder 5's video card: one chip a screen.</summary>
public sealed record Adder5VideoCard(Adder5VideoChip Chip1, Adder5VideoChip Chip2);

/// <summary>One video chip and the frame it last drew.</summary>
public sealed class Adder5VideoChip(VideoFrame frame)
{
    public VideoFrame Frame { get; private set; } = frame;
}
