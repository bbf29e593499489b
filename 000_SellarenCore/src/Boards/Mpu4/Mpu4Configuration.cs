using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mpu4;

/// <summary>
/// What an MPU4 board is built with: its program and sound ROMs, its characteriser, its reels
/// and their optos, its paging, its hopper wiring, its aux lines and meters and what is fitted to it.
/// </summary>
public sealed record Mpu4Configuration
{
    public required byte[] ProgramRom { get; init; }
    public byte[]? SoundRom { get; init; }
    public ICharacteriser? Characteriser { get; init; }
    public byte[]? InitialRam { get; init; }
    public int Reels { get; init; } = 4;
    public Mpu4ReelMux ReelMux { get; init; }
    public int ReelIndexStart { get; init; } = 1;
    public int ReelIndexEnd { get; init; } = 3;
    public IReadOnlyList<Mpu4ReelIndexWindow> ReelIndexWindows { get; init; } = [];
    public bool LowVoltageDetect { get; init; }
    public bool ExtendedPaging { get; init; }
    public bool StartsOnFirstPage { get; init; }
    public bool SoundCb2Paging { get; init; }
    public bool DuartHopper { get; init; }
    public Mpu4HopperMotor HopperMotor { get; init; }
    public Mpu4HopperTestLine HopperTestLine { get; init; }

    /// <summary>The switch input the hopper's opto is read on, where it has one.</summary>
    public int? HopperOptoSwitch { get; init; }

    /// <summary>What the hopper pays a coin, where one is fitted.</summary>
    public int? HopperCoinPence { get; init; }

    /// <summary>Whether the AUX lines read inverted.</summary>
    public bool Aux1Inverted { get; init; }
    public bool Aux2Inverted { get; init; }

    /// <summary>The meter lines the cassette drives, as a mask.</summary>
    public byte MeterLineMask { get; init; } = 0xFF;

    public bool Ym2413 { get; init; }
    public bool DataLogger { get; init; }
    public Mpu4LampExtender LampExtender { get; init; }

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }
}
