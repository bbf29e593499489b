namespace Sellaren.Core.Chips;

/// <summary>
/// The X1227 real-time clock and its 512 bytes of battery-backed EEPROM, which
/// a board keeps settings in beside its RAM.
/// </summary>
public sealed class X1227
{
    /// <summary>The EEPROM's size in bytes.</summary>
    public const int EepromSize = 512;

    /// <summary>The EEPROM; erased cells read 0xFF.</summary>
    public byte[] Eeprom { get; } = Enumerable.Repeat((byte)0xFF, EepromSize).ToArray();
}
