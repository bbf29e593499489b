namespace Sellaren.Layout.Library.Transfer;

/// <summary>One of a machine's game ROMs, with its size and CRC32 where they are known.</summary>
public sealed record LibraryCorrectionRom(string Name, long? Size, uint? Crc32);
