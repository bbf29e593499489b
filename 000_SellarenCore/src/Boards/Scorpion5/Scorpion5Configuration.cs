using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Scorpion5;

/// <summary>
/// What a Scorpion 5 board is built with: its program and sound images, its memories and security,
/// its keys and DIPs, its reels, its ccTalk devices and its clock.
/// </summary>
public sealed record Scorpion5Configuration
{
    public required byte[] ProgramRom { get; init; }
    public byte[]? SoundRom { get; init; }
    public byte[]? InitialRam { get; init; }
    public byte[]? InitialEeprom { get; init; }

    /// <summary>The clock chip's EEPROM the board powers up with.</summary>
    public byte[]? InitialE2Rom { get; init; }

    public byte[]? InitialWasp { get; init; }
    public byte[]? SecurityKey { get; init; }
    public byte[]? WaspKey { get; init; }
    public uint SecurityTypeWord0 { get; init; }
    public uint SecurityTypeWord1 { get; init; }
    public byte StakeKey { get; init; }
    public byte JackpotKey { get; init; }
    public byte PercentageKey { get; init; }
    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }
    public int Reels { get; init; } = 4;
    public IReadOnlyList<int>? ReelPositions { get; init; }
    public IReadOnlyList<(int Start, int End)>? ReelIndexWindows { get; init; }
    public IReadOnlyList<int>? ReelSteps { get; init; }
    public int ReelOptoInvertMask { get; init; }
    public int LedMode { get; init; }
    public bool HopperKeyInEeprom { get; init; }

    /// <summary>Whether the board drives the S5 alpha display.</summary>
    public bool S5Alpha { get; init; }

    public bool DataLogger { get; init; }
    public byte[]? Switches { get; init; }
    public IReadOnlyList<(string Label, uint Value)>? SecMeters { get; init; }

    /// <summary>The ccTalk devices on the board's bus.</summary>
    public CcTalkBusConfiguration CcTalk { get; init; } = new();

    /// <summary>Where the board's real-time clock starts; null for the host's time.</summary>
    public DateTime? ClockStart { get; init; }

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }
}
