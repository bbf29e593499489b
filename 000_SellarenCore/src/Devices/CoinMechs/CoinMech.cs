namespace Sellaren.Core.Devices.CoinMechs;

/// <summary>
/// A coin mech as a board sees it: a coin put in is refused or accepted by
/// its channels, and an accepted coin asserts its channel's line after it has
/// dropped and been validated, for the presence time (or, on a pulse-train
/// mech, once for every <see cref="CoinMechSettings.PulseTrainPence"/>), with
/// at least the gap time before the next coin's lines.
/// </summary>
public sealed class CoinMech(CoinMechSettings settings) : ICoinAcceptor
{
    private readonly List<(long From, long Until, CoinChannel Channel)> _pulses = new();
    private long _freeAt = long.MinValue;

    /// <summary>The mech's timing and channels.</summary>
    public CoinMechSettings Settings { get; } = settings ?? throw new ArgumentNullException(nameof(settings));

    /// <inheritdoc/>
    public event Action<int>? CoinAccepted;

    /// <summary>Raised for each coin refused and returned to the cup, with its value in pence.</summary>
    public event Action<int>? CoinReturned;

    /// <summary>Whether the board has locked the mech out, so every coin is returned.</summary>
    public bool Inhibited { get; set; }

    /// <summary>How many coins the mech has accepted.</summary>
    public long CoinsValidated { get; private set; }

    /// <summary>How many coins the mech has returned.</summary>
    public long CoinsReturned { get; private set; }

    /// <summary>Whether a coin's line was asserted at the last time the lines were read.</summary>
    public bool CoinOnLine { get; private set; }

    /// <summary>The channel that takes coins of a value, or null when none does.</summary>
    public CoinChannel? ChannelForPence(int pence) => Settings.Channels.FirstOrDefault(c => c.Pence == pence);

    /// <summary>Puts a coin in at a CPU cycle count; false when it is returned.</summary>
    public bool Insert(int pence, long cycles)
    {
        var channel = ChannelForPence(pence);
        if (Inhibited || channel is null || channel.Line.Port < 0 || channel.Line.Mask == 0)
        {
            CoinsReturned++;
            CoinReturned?.Invoke(pence);
            return false;
        }

        var quantum = Settings.QuantumCycles;
        var start = Math.Max(cycles + (Settings.EnteringUnits + Settings.ValidationUnits) * quantum, _freeAt);
        var presence = Math.Max(1, Settings.PresenceUnits * quantum);
        var gap = Settings.GapUnits * quantum;
        var pulses = Settings.PulseTrainPence > 0 ? Math.Max(1, pence / Settings.PulseTrainPence) : 1;
        for (var pulse = 0; pulse < pulses; pulse++)
        {
            _pulses.Add((start - Settings.DenominationLeadUnits * quantum, start + presence, channel));
            start += presence + gap;
        }
        _freeAt = start;
        CoinsValidated++;
        CoinAccepted?.Invoke(pence);
        return true;
    }

    /// <summary>The lines the mech asserts on a port at a CPU cycle count, as that port's bit mask.</summary>
    public byte Lines(int port, long cycles)
    {
        _pulses.RemoveAll(p => p.Until <= cycles);
        var mask = 0;
        foreach (var (from, _, channel) in _pulses)
        {
            if (from <= cycles && channel.Line.Port == port)
            {
                mask |= channel.Line.Mask;
            }
        }
        CoinOnLine = mask != 0;
        return (byte)mask;
    }
}
