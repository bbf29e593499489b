using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>
/// What a Scorpion 4 board is built with: its program, sound and dot-matrix ROMs, its reels, its
/// keys and cabinet options, its coins, hoppers and pay units, and its memories.
/// </summary>
public sealed record Scorpion4Configuration
{
    public required byte[] ProgramRom { get; init; }
    public byte[]? SoundRom { get; init; }
    public byte[]? DotMatrixRom { get; init; }
    public byte[]? InitialRam { get; init; }
    public byte[]? InitialEeprom { get; init; }

    /// <summary>The security key the program checks, where the game has one.</summary>
    public byte[]? SecurityKey { get; init; }

    public int Reels { get; init; } = 4;
    public int ReelIndexStart { get; init; } = 1;
    public int ReelIndexEnd { get; init; } = 3;
    public IReadOnlyList<(int Start, int End)>? ReelIndexWindows { get; init; }
    public int ReelOptoInvertMask { get; init; }
    public IReadOnlyList<int>? ReelPositions { get; init; }
    public IReadOnlyList<int>? ReelSteps { get; init; }

    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }
    public byte StakeKeyBits { get; init; }
    public byte JackpotKey { get; init; }
    public byte PercentageKey { get; init; }
    public int CabinetType { get; init; }
    public int HopperOption { get; init; }
    public bool ParallelHoppers { get; init; }
    public bool DataLogger { get; init; }
    public int RandomModule { get; init; }

    /// <summary>The seed of the random-number module, so linked cartridges draw apart.</summary>
    public ulong RandomModuleSeed { get; init; }

    public int LedMode { get; init; }

    /// <summary>The ccTalk hopper type of each pay unit; null for a unit not fitted.</summary>
    public CcTalkHopperType?[] PayUnitTypes { get; init; } = [];

    /// <summary>The coins signalled in binary, where the mech does.</summary>
    public IReadOnlyList<Scorpion4BinaryCoin>? BinaryCoins { get; init; }

    /// <summary>The security meters and their opening values.</summary>
    public IReadOnlyList<(string Label, uint Value)>? SecMeters { get; init; }

    public byte[]? Switches { get; init; }

    /// <summary>What a coin on each coin line is worth.</summary>
    public IReadOnlyList<int> CoinLinePence { get; init; } = [];

    /// <summary>What each hopper pays a coin.</summary>
    public IReadOnlyList<int> HopperPence { get; init; } = [];

    /// <summary>The ccTalk note validator fitted; null for none.</summary>
    public CcTalkNoteValidatorConfiguration? NoteValidator { get; init; } = new();

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }
}
