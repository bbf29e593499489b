using Sellaren.Core.Boards.Mpu4;

namespace Sellaren.Core.Boards.Mpu4Video;

/// <summary>What an MPU4 video card is built with: its program and sound ROMs, where its chips sit, its RAM, its DAC and its characteriser.</summary>
public sealed record Mpu4VideoConfiguration
{
    public required byte[] ProgramRom { get; init; }
    public byte[]? SoundRom { get; init; }
    public uint AciaAddress { get; init; }
    public uint PtmAddress { get; init; }
    public uint CharacteriserAddress { get; init; } = 0xFF6000;
    public int CardRamSize { get; init; } = 0x4000;

    /// <summary>Whether the card drives a BT471 palette DAC.</summary>
    public bool Bt471 { get; init; }

    public ICharacteriser? Characteriser { get; init; }

    /// <summary>Whether the card's sound is rendered.</summary>
    public bool Audio { get; init; }
}
