namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// The eight DIP switches of a game's board. Switch <c>n</c> (1 to 8) is bit <c>n - 1</c> of the
/// packed byte; a set bit is a switch turned on.
/// </summary>
public sealed class DipSwitches
{
    /// <summary>The switches as one byte, switch 1 in bit 0.</summary>
    public byte PackedValue { get; private set; }

    /// <summary>The switches a byte packs.</summary>
    public static DipSwitches FromByte(byte value)
    {
        var switches = new DipSwitches();
        switches.LoadByte(value);
        return switches;
    }

    /// <summary>Sets all eight switches from a packed byte.</summary>
    public void LoadByte(byte value) => PackedValue = value;

    /// <summary>Whether switch <paramref name="number"/> (1 to 8) is on.</summary>
    public bool IsOn(int number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, 8);
        return (PackedValue & (1 << (number - 1))) != 0;
    }

    /// <summary>Turns switch <paramref name="number"/> (1 to 8) on or off.</summary>
    public void Set(int number, bool on)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, 8);
        var bit = (byte)(1 << (number - 1));
        PackedValue = on ? (byte)(PackedValue | bit) : (byte)(PackedValue & ~bit);
    }

    public bool Switch1On => IsOn(1);
    public bool Switch2On => IsOn(2);
    public bool Switch3On => IsOn(3);
    public bool Switch4On => IsOn(4);
    public bool Switch5On => IsOn(5);
    public bool Switch6On => IsOn(6);
    public bool Switch7On => IsOn(7);
    public bool Switch8On => IsOn(8);
}
