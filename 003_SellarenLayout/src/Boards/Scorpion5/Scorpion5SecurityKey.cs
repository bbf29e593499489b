namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// A Scorpion 5 program's security key: its key bytes, the address of the
/// table they were read from and the table's entry count.
/// </summary>
public sealed record Scorpion5SecurityKey(byte[] Key, int TableAddress, int Count);
