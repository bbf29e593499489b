namespace Sellaren.Core.Devices.Fitment;

/// <summary>
/// One line on a board: the port (input row, strobe column or register) it
/// is read on and the bit mask it sets there. A port below zero or a zero
/// mask is no line.
/// </summary>
public readonly record struct PortBit(int Port, byte Mask);
