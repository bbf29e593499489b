// Stand-in: an electromechanical machine running its relay logic is an engine this project does not
// rebuild. This board takes the netlist's circuit and the machine's profile and keeps its state
// honestly - switches and coins in; coin, meter and payout-slide events, effect sounds and the
// reels' travel out; time advanced by Step and Run; its state saved and loaded as a battery - and
// runs no relay logic, so a pressed start button spins nothing.
using System.Buffers.Binary;
using Sellaren.Core.Boards.Electromech.Circuit;
using Sellaren.Core.Boards.Electromech.Netlist;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Meters;

namespace Sellaren.Core.Boards.Electromech;

/// <summary>An electromechanical machine built from its netlist and profile.</summary>
public sealed class ElectromechBoard : ICoinBoard
{
    /// <summary>The board's time base: cycles are microseconds.</summary>
    public const long TimeBaseHz = 1_000_000;
    private const int CyclesPerStep = 1000;
    private const long CoinSwitchCycles = 50_000;
    private static readonly byte[] StateMagic = "EMS1"u8.ToArray();
    private const int CoinInEffect = 22, CoinRejectedEffect = 24, ButtonDownEffect = 9, ButtonUpEffect = 10;

    private readonly List<(EmSwitch Switch, long Until)> _coinPulses = [];
    private readonly bool _audio;

    public ElectromechBoard(EmNetlist netlist, ElectromechProfile profile, bool audio = false, int sampleRate = 48_000)
    {
        ArgumentNullException.ThrowIfNull(netlist);
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _audio = audio;
        Circuit = new EmCircuit(netlist, profile.ReelStops);
        Effects = new ElectromechEffects(sampleRate);
        Meters = new MeterBank(new MeterBankSettings(Math.Max(1, Circuit.Meters.Count), CyclesPerStep));
        long quantum = TimeBaseHz / 1000;
        Slides = [.. profile.Payouts.Select((p, i) => (p, new Hopper(
            new HopperSettings(p.Pence, 200, 200, 80, 120, 30, quantum, HopperBooking.BeamExit, null), i)))];
    }

    public ElectromechProfile Profile { get; }
    public EmCircuit Circuit { get; }
    public ElectromechEffects Effects { get; }
    public ElectromechEffects Audio => Effects;
    public MeterBank Meters { get; }

    /// <summary>The coins the machine takes.</summary>
    public IReadOnlyList<ElectromechCoin> Coins => Profile.Coins;

    /// <summary>The coin slots, raising an event for each coin taken.</summary>
    public ElectromechCoinSlots CoinSlots { get; } = new();

    /// <summary>Each payout solenoid with the slide it drops coins from.</summary>
    public IReadOnlyList<(ElectromechPayout, Hopper)> Slides { get; }

    /// <summary>The money the slides have paid, in pence.</summary>
    public long ChangePaidPence => Slides.Sum(s => s.Item2.CoinsPaid * s.Item1.Pence);

    // IBoard.

    public long ClockHz => TimeBaseHz;
    public long Cycles { get; private set; }
    public int SwitchColumns => Math.Max(1, (Circuit.Switches.Count + 7) / 8);
    public bool CoinLockout => Coins.Count > 0 && Coins.All(LockedOut);
    public long HopperCoinsPaid => Slides.Sum(s => s.Item2.CoinsPaid);
    public ReadOnlySpan<byte> Nvram => SaveState();

    public int Step()
    {
        Advance(CyclesPerStep);
        return CyclesPerStep;
    }

    public void Run(long cycles)
    {
        if (cycles > 0) Advance(cycles);
    }

    /// <summary>Powers the machine on again: switches open, solenoids off, slides stopped; reels and meters stay.</summary>
    public void Reset()
    {
        Circuit.PowerOn();
        _coinPulses.Clear();
        foreach (var (_, slide) in Slides) slide.Drive(false, Cycles);
    }

    public CabinetSnapshot Snapshot()
        => new(Cycles, new byte[Math.Max(1, (Circuit.Netlist.Parts.Count(p => p.Kind == "Lamp") + 7) / 8)], [], string.Empty, 31,
            [.. Circuit.Reels.Select(r => (int)Math.Round(r.Reel.Travel * 360d / r.Reel.Stops))]);

    public byte Switches(int column)
    {
        int levels = 0;
        for (int bit = 0; bit < 8; bit++)
        {
            int input = column * 8 + bit;
            if (input >= 0 && input < Circuit.Switches.Count && Circuit.Switches[input].Closed) levels |= 1 << bit;
        }
        return (byte)levels;
    }

    public void SetSwitches(int column, byte levels)
    {
        for (int bit = 0; bit < 8; bit++)
        {
            int input = column * 8 + bit;
            if (input < 0 || input >= Circuit.Switches.Count) continue;
            var sw = Circuit.Switches[input];
            bool closed = (levels & (1 << bit)) != 0;
            if (sw.Closed == closed) continue;
            sw.Closed = closed;
            Play(closed ? sw.Part.SoundOn ?? ButtonDownEffect : sw.Part.SoundOff ?? ButtonUpEffect);
        }
    }

    /// <summary>Drops a coin of <paramref name="pence"/>; false when the machine takes no such coin or it is locked out.</summary>
    public bool InsertCoin(int pence)
    {
        var coin = Coins.FirstOrDefault(c => c.Pence == pence && !LockedOut(c));
        if (coin is null || coin.Switch < 0 || coin.Switch >= Circuit.Switches.Count)
        {
            Play(CoinRejectedEffect);
            return false;
        }
        var sw = Circuit.Switches[coin.Switch];
        sw.Closed = true;
        _coinPulses.Add((sw, Cycles + CoinSwitchCycles));
        Play(CoinInEffect);
        CoinSlots.Take(pence);
        return true;
    }

    /// <summary>The reels' travel and the meters' readings, as the battery keeps them.</summary>
    public byte[] SaveState()
    {
        var state = new byte[StateMagic.Length + 8 + Circuit.Reels.Count * 8 + Meters.Steps.Count * 8];
        StateMagic.CopyTo(state, 0);
        int at = StateMagic.Length;
        BinaryPrimitives.WriteInt32LittleEndian(state.AsSpan(at), Circuit.Reels.Count);
        BinaryPrimitives.WriteInt32LittleEndian(state.AsSpan(at + 4), Meters.Steps.Count);
        at += 8;
        foreach (var reel in Circuit.Reels) { BinaryPrimitives.WriteDoubleLittleEndian(state.AsSpan(at), reel.Reel.Travel); at += 8; }
        foreach (var steps in Meters.Steps) { BinaryPrimitives.WriteInt64LittleEndian(state.AsSpan(at), steps); at += 8; }
        return state;
    }

    /// <summary>Puts back a saved state; returns why it was refused, or null when it was taken.</summary>
    public string? LoadState(ReadOnlySpan<byte> state)
    {
        if (state.Length < StateMagic.Length + 8 || !state[..StateMagic.Length].SequenceEqual(StateMagic))
            return "it is not an electromech battery.";
        int at = StateMagic.Length;
        int reels = BinaryPrimitives.ReadInt32LittleEndian(state[at..]);
        int meters = BinaryPrimitives.ReadInt32LittleEndian(state[(at + 4)..]);
        at += 8;
        if (reels != Circuit.Reels.Count) return $"it holds {reels} reels and this circuit has {Circuit.Reels.Count}.";
        if (meters < 0 || state.Length != at + reels * 8 + meters * 8) return "its length does not match what it holds.";
        foreach (var reel in Circuit.Reels) { reel.Reel.Travel = BinaryPrimitives.ReadDoubleLittleEndian(state[at..]); at += 8; }
        var steps = new long[meters];
        for (int i = 0; i < meters; i++, at += 8) steps[i] = BinaryPrimitives.ReadInt64LittleEndian(state[at..]);
        Meters.Restore(steps);
        return null;
    }

    private bool LockedOut(ElectromechCoin coin)
        => coin.Lockout is int s && s >= 0 && s < Circuit.Solenoids.Count && Circuit.Solenoids[s].Energised;

    private void Play(int effect)
    {
        if (_audio) Effects.Trigger(effect);
    }

    private void Advance(long cycles)
    {
        Cycles += cycles;
        foreach (var (sw, until) in _coinPulses.Where(p => p.Until <= Cycles).ToList())
        {
            sw.Closed = false;
            _coinPulses.Remove((sw, until));
        }
        foreach (var (_, slide) in Slides) slide.Advance(Cycles);
        Effects.Advance(cycles, TimeBaseHz);
    }
}

/// <summary>The machine's coin slots as a coin acceptor.</summary>
public sealed class ElectromechCoinSlots : ICoinAcceptor
{
    public event Action<int>? CoinAccepted;

    internal void Take(int pence) => CoinAccepted?.Invoke(pence);
}

/// <summary>
/// The machine's sound: the effect files its parts play as they switch, mixed at the output rate
/// as time runs. An effect with no sample loaded is silent.
/// </summary>
public sealed class ElectromechEffects(int sampleRate)
{
    private readonly Dictionary<int, short[]> _samples = [];
    private readonly List<(short[] Samples, int At)> _playing = [];
    private double _due;

    public int SampleRate { get; } = sampleRate > 0 ? sampleRate : 48_000;

    /// <summary>Loads an effect's samples, resampled to the output rate where they were made at another.</summary>
    public void SetSample(int effect, short[] samples, int rate)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (rate <= 0 || rate == SampleRate) { _samples[effect] = samples; return; }
        var length = (int)((long)samples.Length * SampleRate / rate);
        var resampled = new short[length];
        for (int i = 0; i < length; i++) resampled[i] = samples[Math.Min(samples.Length - 1, (int)((long)i * rate / SampleRate))];
        _samples[effect] = resampled;
    }

    /// <summary>Starts an effect, where its samples are loaded.</summary>
    public void Trigger(int effect)
    {
        if (_samples.TryGetValue(effect, out var samples) && samples.Length > 0) _playing.Add((samples, 0));
    }

    internal void Advance(long cycles, long clockHz) => _due += cycles * (double)SampleRate / clockHz;

    /// <summary>Mixes the samples time has made into <paramref name="buffer"/>; returns how many.</summary>
    public int ReadAudio(Span<short> buffer)
    {
        int count = (int)Math.Min(buffer.Length, Math.Floor(_due));
        _due -= count;
        for (int i = 0; i < count; i++)
        {
            int mix = 0;
            for (int v = _playing.Count - 1; v >= 0; v--)
            {
                var (samples, at) = _playing[v];
                mix += samples[at];
                if (at + 1 >= samples.Length) _playing.RemoveAt(v);
                else _playing[v] = (samples, at + 1);
            }
            buffer[i] = (short)Math.Clamp(mix, short.MinValue, short.MaxValue);
        }
        return count;
    }
}
