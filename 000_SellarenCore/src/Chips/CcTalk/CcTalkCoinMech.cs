using Sellaren.Core.Devices.CoinMechs;

namespace Sellaren.Core.Chips.CcTalk;

/// <summary>
/// A ccTalk coin mech: a coin offered by its channel code is accepted unless
/// the board has inhibited the mech or the channel has no value, and goes
/// into the mech's event buffer for the board to poll.
/// </summary>
public sealed class CcTalkCoinMech(CcTalkCoinMechConfiguration configuration, IReadOnlyDictionary<int, int> penceByCode)
    : CcTalkDevice(configuration.Address, configuration.Manufacturer, 0, configuration.DesKey), ICoinAcceptor
{
    /// <summary>How many credit events the buffer keeps, as ccTalk's buffered-credit reply does.</summary>
    public const int BufferLength = 5;

    private readonly List<(int Code, long Cycles)> _buffer = new();

    /// <summary>The mech as fitted.</summary>
    public CcTalkCoinMechConfiguration Configuration { get; } = configuration;

    /// <inheritdoc/>
    public event Action<int>? CoinAccepted;

    /// <summary>Whether the board has inhibited the mech.</summary>
    public bool Inhibited { get; set; }

    /// <summary>The event counter: one more for every coin accepted, wrapping from 255 to 1.</summary>
    public byte EventCounter { get; private set; }

    /// <summary>The latest accepted coins' codes and the cycle each arrived at, newest first.</summary>
    public IReadOnlyList<(int Code, long Cycles)> Buffer => _buffer;

    /// <summary>Offers a coin by channel code at a CPU cycle count; false when it is returned.</summary>
    public bool InsertCoin(int code, long cycles)
    {
        if (Inhibited || !penceByCode.TryGetValue(code, out var pence) || pence <= 0)
        {
            return false;
        }
        _buffer.Insert(0, (code, cycles));
        if (_buffer.Count > BufferLength)
        {
            _buffer.RemoveAt(BufferLength);
        }
        EventCounter = (byte)(EventCounter == 255 ? 1 : EventCounter + 1);
        CommandsHandled++;
        CoinAccepted?.Invoke(pence);
        return true;
    }
}
