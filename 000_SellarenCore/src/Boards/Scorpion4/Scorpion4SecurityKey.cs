namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>A security key found in a Scorpion 4 program: the key, the address of the key table it heads, and how many keys the table holds.</summary>
public sealed record Scorpion4SecurityKey(byte[] Key, int TableAddress, int Count);
