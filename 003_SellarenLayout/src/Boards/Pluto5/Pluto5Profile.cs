using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Pluto5;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Layout.Boards.Pluto5;

/// <summary>The Pluto 5's run configuration as a file: one per program ROM.</summary>
/// <remarks>
/// It feeds <see cref="ToConfiguration"/> for the program ROM's bytes: its SHA-1 is checked against
/// <see cref="ProgramRomSha1"/>, so the profile cannot be applied to the wrong game.
/// </remarks>
public sealed record Pluto5Profile
{
  /// <summary>The schema this build reads.</summary>
  public const int CurrentSchemaVersion = 1;

  /// <summary>The profile's board.</summary>
  public const string BoardKey = "pluto5";

  /// <summary>
  /// Shared by Parse and ToJson, so a written file reads back under the same camelCase names. Null
  /// members such as ReelPositions or Autoplay are left out of the file.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  /// <summary>The schema version of the file.</summary>
  public int SchemaVersion { get; init; } = 1;

  /// <summary>The board, which must be <see cref="BoardKey"/>.</summary>
  public string Board { get; init; } = BoardKey;

  /// <summary>The SHA-1 of the program ROM the profile is for.</summary>
  public required string ProgramRomSha1 { get; init; }

  /// <summary>How many ROM files the program splits into.</summary>
  public int ProgramRomFiles { get; init; } = 2;

  /// <summary>The reel count.</summary>
  public int Reels { get; init; } = 4;

  /// <summary>
  /// Each reel's starting position, in steps.
  /// Null: none saved.
  /// </summary>
  public IReadOnlyList<int>? ReelPositions { get; init; }

  /// <summary>The reels' opto settings; reels without one read the default index window.</summary>
  public IReadOnlyList<Pluto5ReelOptoProfile>? ReelOptos { get; init; }

  /// <summary>DIP 1's eight switches.</summary>
  public int Dip1 { get; init; }

  /// <summary>DIP 2's.</summary>
  public int Dip2 { get; init; }

  /// <summary>The 96 inputs' closed state, as the memory hex.</summary>
  public string? Switches { get; init; }

  /// <summary>Whether a SEC meter is fitted.</summary>
  public bool SecMeter { get; init; }

  /// <summary>The multi SEC meters' starting values, the .gam's SEC lines in order.</summary>
  public IReadOnlyList<Pluto5SecMeterProfile>? SecMeters { get; init; }

  /// <summary>The autoplay's start input's index, -1 for none.</summary>
  public int StartInput { get; init; } = -1;

  /// <summary>The coin hopper's payout per coin, in pence: 100 without an autoplay map.</summary>
  [JsonIgnore]
  public int HopperCoinPence => Autoplay?.HopperCoinPence ?? 100;

  /// <summary>The autoplay's state machine.</summary>
  public Pluto5AutoplayProfile? Autoplay { get; init; }

  /// <summary>The operator's percentage setting.</summary>
  public int? SetPercent { get; init; }

  /// <summary>Where the profile came from (free text).</summary>
  public string? Provenance { get; init; }

  /// <summary>
  /// Reads a profile.
  /// </summary>
  /// <param name="json">The file.</param>
  /// <returns>The profile.</returns>
  /// <exception cref="FormatException">The profile is for another board, or unreadable.</exception>
  public static Pluto5Profile Parse(string json)
  {
    // A JSON literal null deserializes to null and is turned into a FormatException here.
    var profile = JsonSerializer.Deserialize<Pluto5Profile>(json, JsonOptions)
      ?? throw new FormatException("The profile is empty.");
    // The board is compared exactly and case-sensitively, so "Pluto5" is rejected.
    if (profile.Board != BoardKey)
    {
      throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
    }

    return profile;
  }

  /// <summary>The SHA-1 a <see cref="ProgramRomSha1"/> is written in.</summary>
  /// <param name="rom">The program ROM's bytes.</param>
  /// <returns>The uppercase hexadecimal digest.</returns>
  public static string Sha1(byte[] rom)
  {
    ArgumentNullException.ThrowIfNull(rom);
    // Convert.ToHexString gives uppercase digits. ToConfiguration compares ignoring case, so a
    // lowercase digest typed into a file still matches.
    return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(rom));
  }

  /// <summary>The profile as the file's JSON.</summary>
  /// <returns>The indented JSON.</returns>
  public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

  /// <summary>Splits a joined game ROM back into its program ROM files.</summary>
  /// <param name="joined">The game ROM's bytes: <see cref="ProgramRomFiles"/> equal parts.</param>
  /// <returns>The program ROMs in file order.</returns>
  /// <exception cref="InvalidDataException">The image does not divide evenly.</exception>
  public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
  {
    ArgumentNullException.ThrowIfNull(joined);

    // A zero or negative file count is treated as one, which keeps the modulo and division below
    // from dividing by zero.
    var count = Math.Max(1, ProgramRomFiles);
    // For example, 1,048,576 bytes over two files gives two 524,288-byte parts, while 1,000,001
    // bytes over two throws. An empty image always throws.
    if (joined.Length == 0 || joined.Length % count != 0)
    {
      throw new InvalidDataException(
        $"The game ROM ({joined.Length} bytes) does not divide into {count} equal program ROM files.");
    }

    var size = joined.Length / count;
    // Each part is a copy, so changing one does not touch the joined array.
    return Enumerable.Range(0, count).Select(i => joined.AsSpan(i * size, size).ToArray()).ToArray();
  }

  /// <summary>The switch bytes: the hex's, zero-padded to <see cref="Pluto5Configuration"/>'s 96 inputs.</summary>
  /// <returns>Twelve bytes, input n up at bit n.</returns>
  public byte[] SwitchLevels()
  {
    // Twelve bytes hold the 96 inputs. Hex shorter than 24 digits leaves the rest zero, and any
    // bytes past twelve are dropped.
    var levels = new byte[12];
    if (Switches is not null)
    {
      var bytes = Mpu4Profile.FromHex(Switches);
      Array.Copy(bytes, levels, Math.Min(bytes.Length, levels.Length));
    }

    return levels;
  }

  /// <summary>This profile, with the listed inputs closed on top of its own <see cref="Switches"/>.</summary>
  /// <param name="inputs">The inputs to close.</param>
  /// <returns>The profile, with the extra switch levels.</returns>
  public Pluto5Profile WithSwitchesClosed(IEnumerable<int> inputs)
  {
    ArgumentNullException.ThrowIfNull(inputs);
    var levels = SwitchLevels();
    foreach (var input in inputs)
    {
      // Inputs outside 0 to 95 are skipped without error.
      if (input >= 0 && input / 8 < levels.Length)
      {
        // For example, input 13 sets bit 5 of byte 1 (mask 0x20).
        levels[input / 8] |= (byte)(1 << (input % 8));
      }
    }

    // The with-copy keeps every other member and leaves this profile unchanged.
    return this with { Switches = Mpu4Profile.ToHex(levels) };
  }

  /// <summary>Builds the run configuration for a game's program ROM.</summary>
  /// <remarks>
  /// The ROM's SHA-1 is checked rather than its file name, so a set's ROMs may carry any name.
  /// </remarks>
  /// <param name="programRom">The program ROM's bytes.</param>
  /// <param name="initialRam">The RAM's starting contents, or null.</param>
  /// <returns>The configuration.</returns>
  /// <exception cref="InvalidOperationException">The ROM is not the profile's game.</exception>
  public Pluto5Configuration ToConfiguration(byte[] programRom, byte[]? initialRam = null)
  {
    var sha1 = Sha1(programRom);
    if (!string.Equals(sha1, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
    {
      throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha1}.");
    }

    return Build(programRom, initialRam);
  }

  /// <summary>
  /// Skips the SHA-1 check. The returned configuration's ProgramRom is one zero byte, not a game's.
  /// </summary>
  internal Pluto5Configuration ToConfigurationShape() => Build(new byte[1], null);

  private Pluto5Configuration Build(byte[] programRom, byte[]? initialRam)
  {
    var optos = ReelOptos;
    // With a non-empty opto list, the windows array has exactly Reels entries, and the first opto
    // naming a reel wins. An empty list gives null, the same as no list. The invert mask sets bit
    // n for reel n and only counts reels 0 to 5, so reels 0 and 2 inverted give 5. The DIP casts
    // keep only the low eight bits.
    return new Pluto5Configuration
    {
      ProgramRom = programRom,
      Reels = Reels,
      ReelPositions = ReelPositions,
      // The profile's optos; a reel without one reads the default window (6, 8), no optos at all none.
      ReelIndexWindows = optos is { Count: > 0 } ? Enumerable.Range(0, Reels)
        .Select(i => Enumerable.Where(optos, o => o.Reel == i).FirstOrDefault() is { } o
          ? (o.IndexStart, o.IndexEnd) : (6, 8)).ToArray() : null,
      ReelOptoInvertMask = optos is null ? 0 : Enumerable.Where(optos, o => o.Inverted && o.Reel is >= 0 and < 6).Aggregate(0, (m, o) => m | (1 << o.Reel)),
      Dip1 = (byte)Dip1,
      Dip2 = (byte)Dip2,
      Switches = SwitchLevels(),
      SecMeter = SecMeter,
      SecMeters = SecMeters?.Select(m => (m.Label, m.Value)).ToList(),
      InitialRam = initialRam,
    };
  }
}
