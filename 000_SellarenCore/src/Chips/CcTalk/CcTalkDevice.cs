namespace Sellaren.Core.Chips.CcTalk;

/// <summary>
/// A device on a ccTalk bus: its address, maker and the small non-volatile
/// memory it keeps (its serial number, security key and counters), which is
/// kept across runs beside the board's battery.
/// </summary>
public abstract class CcTalkDevice
{
    /// <summary>The size of every device's memory, in bytes.</summary>
    public const int MemorySize = 32;

    private readonly byte[] _factory;

    protected CcTalkDevice(int address, string? manufacturer, int serialNumber, byte[]? desKey)
    {
        Address = address;
        Manufacturer = manufacturer ?? string.Empty;
        _factory = new byte[MemorySize];
        _factory[0] = (byte)serialNumber;
        _factory[1] = (byte)(serialNumber >> 8);
        _factory[2] = (byte)(serialNumber >> 16);
        desKey?.AsSpan(0, Math.Min(desKey.Length, 8)).CopyTo(_factory.AsSpan(3));
        Memory = (byte[])_factory.Clone();
    }

    /// <summary>The bus address it answers on.</summary>
    public int Address { get; }

    /// <summary>Its maker, as it reports it.</summary>
    public string Manufacturer { get; }

    /// <summary>Its memory: bytes 0-2 the serial number (low byte first), 3-10 the security key, the rest its counters.</summary>
    public byte[] Memory { get; }

    /// <summary>How many commands it has answered.</summary>
    public long CommandsHandled { get; protected set; }

    /// <summary>Puts its memory back as it left the factory.</summary>
    public void RestoreFactoryMemory() => _factory.CopyTo(Memory, 0);

    /// <summary>Resets it as the bus's reset command does: what it was doing stops; its memory stays.</summary>
    public virtual void Reset() => CommandsHandled = 0;

    /// <summary>A counter kept in memory, four bytes low first from <paramref name="offset"/>.</summary>
    protected uint Counter(int offset) => BitConverter.ToUInt32(Memory, offset);

    protected void SetCounter(int offset, uint value) => BitConverter.TryWriteBytes(Memory.AsSpan(offset, 4), value);
}
