using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mpu5;

/// <summary>What an MPU5 board is built with: its program, its RAM, its PIC and keys, its DIPs, hoppers and reels.</summary>
public sealed record Mpu5Configuration
{
    /// <summary>The program ROM files, in order.</summary>
    public required IReadOnlyList<byte[]> ProgramRom { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>How much battery RAM the board carries.</summary>
    public int RamBytes { get; init; } = Mpu5Layout.DefaultRamBytes;

    /// <summary>The security PIC's code, as hex.</summary>
    public string? PicCode { get; init; }

    public int PicType { get; init; }
    public byte StakeKey { get; init; }
    public byte JackpotKey { get; init; }
    public byte PercentageKey { get; init; }
    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }
    public IReadOnlyList<(string Label, uint Value)>? SecMeters { get; init; }

    /// <summary>Whether the alpha display's position 0 is its leftmost character.</summary>
    public bool AlphaPosition0Leftmost { get; init; }

    /// <summary>The cabinet's hopper: 0 none, 1 one, 2 a twin.</summary>
    public int HopperType { get; init; }

    /// <summary>What the DUART's channel B talks to.</summary>
    public int ChannelBDevice { get; init; }

    /// <summary>Steps a turn of each reel.</summary>
    public IReadOnlyList<int>? ReelSteps { get; init; }

    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }
}
