// Stand-in: the ccTalk peripherals on the board's MBAR serial lines (coin acceptor, note
// acceptor, hopper) answer a program's polls in the real machine; that conversation is part of
// the emulation this project does not rebuild. These keep each device's own state honestly -
// coins and notes put in, the acceptor's event counter and buffer, coins paid - and, with no
// program polling them, make no exchanges.
namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>The board's coin acceptor.</summary>
public sealed class CcTalkCoinAcceptor
{
    /// <summary>The coin each credit code stands for, in pence; code 0 is no coin.</summary>
    private static readonly int[] ChannelPence = [0, 5, 10, 20, 50, 100, 200];

    /// <summary>The events a ccTalk acceptor buffers until its host reads them.</summary>
    private const int BufferDepth = 5;

    private readonly Queue<byte> _buffer = new();

    internal CcTalkCoinAcceptor(Storage.CabinetCoinAcceptorIdentity identity) => Identity = identity;

    /// <summary>The acceptor fitted.</summary>
    public Storage.CabinetCoinAcceptorIdentity Identity { get; }

    /// <summary>The event counter: 0 after power-up, then 1 to 255 round and round, one a coin.</summary>
    public byte CreditEventCounter { get; private set; }

    public long AcceptedInjectionCount { get; private set; }
    public long RejectedInjectionCount { get; private set; }

    /// <summary>The pence of every coin accepted.</summary>
    public long AcceptedPence { get; private set; }

    public long TotalExchangeCount { get; private set; }
    public IReadOnlyList<CcTalkExchange> Exchanges { get; } = [];
    public long ValidRequestCount { get; private set; }
    public long InvalidRequestCount { get; private set; }

    /// <summary>The credit codes accepted and not yet read, oldest first; the oldest falls out past five.</summary>
    public IReadOnlyCollection<byte> Buffered => _buffer;

    /// <summary>Puts <paramref name="count"/> coins of one credit code in; a code no channel has is returned.</summary>
    public void InjectCoin(byte creditCode, int count)
    {
        for (var coin = 0; coin < count; coin++)
        {
            if (creditCode == 0 || creditCode >= ChannelPence.Length)
            {
                RejectedInjectionCount++;
                continue;
            }

            if (_buffer.Count == BufferDepth)
            {
                _buffer.Dequeue();
            }

            _buffer.Enqueue(creditCode);
            CreditEventCounter = (byte)(CreditEventCounter == 255 ? 1 : CreditEventCounter + 1);
            AcceptedInjectionCount++;
            AcceptedPence += ChannelPence[creditCode];
        }
    }

    /// <summary>Puts coins of a value in; a value no channel takes is returned.</summary>
    public void InjectCoinWorth(int pence, int count)
        => InjectCoin((byte)Math.Max(0, Array.IndexOf(ChannelPence, pence, 1)), count);

    /// <summary>The peripheral memory the acceptor keeps over a power cycle.</summary>
    internal (byte Counter, long Accepted, long Rejected, long Pence) Memory
    {
        get => (CreditEventCounter, AcceptedInjectionCount, RejectedInjectionCount, AcceptedPence);
        set => (CreditEventCounter, AcceptedInjectionCount, RejectedInjectionCount, AcceptedPence) = value;
    }
}

/// <summary>The board's note acceptor.</summary>
public sealed class CcTalkNoteAcceptor
{
    private static readonly int[] Notes = [500, 1000, 2000];

    internal CcTalkNoteAcceptor(Storage.CabinetNoteAcceptorIdentity? identity, bool fitted)
    {
        Identity = identity;
        Fitted = fitted;
    }

    public Storage.CabinetNoteAcceptorIdentity? Identity { get; }

    /// <summary>Whether the cabinet has a note acceptor at all.</summary>
    public bool Fitted { get; }

    public long AcceptedInjectionCount { get; private set; }
    public long RejectedInjectionCount { get; private set; }
    public long AcceptedPence { get; private set; }

    /// <summary>Feeds a note; one of a value it does not take, or any note where none is fitted, comes back.</summary>
    public void InjectNoteWorth(int pence)
    {
        if (Fitted && Notes.Contains(pence))
        {
            AcceptedInjectionCount++;
            AcceptedPence += pence;
        }
        else
        {
            RejectedInjectionCount++;
        }
    }
}

/// <summary>The board's hopper. Only the program pays coins out of it.</summary>
public sealed class CcTalkHopper
{
    public long CoinsDispensed { get; internal set; }
    public long TotalExchangeCount { get; private set; }
    public IReadOnlyList<CcTalkExchange> Exchanges { get; } = [];
    public long ValidRequestCount { get; private set; }
    public long InvalidRequestCount { get; private set; }
}
