using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Sys85;
using Sellaren.Core.Boards.Sys85.Binding;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// A pinned play configuration: everything the loose-file <c>--sys85</c> carried on its command line.
/// </summary>
/// <remarks>
/// <para>
/// A specimen's game programming is a hardware fact — the switch network wired at manufacture, the
/// coin sizes, the stacker path — but until now it lived in the operator’s head and in shell aliases
/// ("<c>--set-percent 92 --autoplay-config /path/sys85_autoplay_92.json</c>"). Worse, it was
/// invisible to everything that compares games, and the single most important fact about its
/// configuration was not recorded anywhere a report could look.
/// </para>
/// <para>
/// A profile is that configuration, made data:<br />
/// - it is <b>versioned</b>;<br />
/// - it <b>refuses a wrong ROM</b>: the program image is the cheap check on whether a profile fits a card.
/// </para>
/// </remarks>
public sealed record Sys85Profile
{
    /// <summary>The schema this reads and writes. A missing version is 1.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The board key.</summary>
    public const string BoardKey = "sys85";

    /// <summary>How the file is written — readable, because it is meant to be compared.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>The file format version.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Determines the board — the game family, not models within it.</summary>
    public string Board { get; init; } = BoardKey;

    /// <summary>
    /// The SHA-1 of the program bytes this profile was written for, as <c>Sys85Rom.Sha1</c> reports a
    /// directory of loose files.
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>
    /// How the program bytes split across EPROM files, when they are packed into one bundle entry.
    /// </summary>
    /// <remarks>
    /// A specimen may carry several program images, so a bundle entry keeps its files apart.
    /// <c>null</c> or a single length is the one-file specimen layout.
    /// </remarks>
    public IReadOnlyList<int> ProgramFileLengths { get; init; }

    /// <summary>Determines the program image is the scrambled one.</summary>
    public bool Scrambled { get; init; } = true;

    /// <summary>Determines how many reels the game has — <c>noreels</c>, in the engine's terms.</summary>
    public int Reels { get; init; } = 6;

    /// <summary>The first reel in the bank.</summary>
    public int ReelIndexStart { get; init; } = 1;

    /// <summary>The last reel in the bank — where looking ahead turns back on itself.</summary>
    public int ReelIndexEnd { get; init; } = 3;

    /// <summary>The game’s own DIP switch.</summary>
    public int Dip1 { get; init; }

    /// <summary>The other DIP switch.</summary>
    public int Dip2 { get; init; }

    /// <summary>
    /// The five wired switch bytes, as hex separated by spaces.
    /// </summary>
    /// <remarks>
    /// A single changed bit here is one button crossed for another.
    /// </remarks>
    public string Switches { get; init; }

    /// <summary>
    /// Which row of port 0 the player coin switches are wired to.
    /// </summary>
    public int CoinRow { get; init; }

    /// <summary>
    /// The input that starts a game.
    /// </summary>
    public int StartInput { get; init; } = -1;

    /// <summary>The specimen's autoplay pay schedule.</summary>
    public Sys85AutoplayProfile Autoplay { get; init; }

    /// <summary>The payback, where a program image proves it behind this profile.</summary>
    public int? SetPercent { get; init; }

    /// <summary>The specimen these figures were read off — paths, dates, credits.</summary>
    public string Provenance { get; init; }

    /// <summary>
    /// The game’s coin line table: port 0 status bit and pence value.
    /// </summary>
    /// <remarks>
    /// The standard line table is the right default; a profile records its own only when a game’s
    /// coin switches sit on other bits.
    /// </remarks>
    [JsonIgnore]
    public IReadOnlyList<(int Input, int Pence)> Coins
    {
        get
        {
            // Autoplay is optional in the file, so a null here falls through to the standard
            // table.
            var coins = Autoplay?.Coins;

            // An empty coin list counts as absent, so a profile cannot record a game with no coin
            // lines.
            return coins is { Count: > 0 }
                ? coins.Select(c => (c.Line, c.Pence)).ToArray()
                : Sys85Fitment.StandardCoins;
        }
    }

    /// <summary>
    /// Splits program bytes the way this profile says they are packed — see
    /// <see cref="ProgramFileLengths"/>.
    /// </summary>
    /// <param name="joined">The bytes as the load path has them.</param>
    /// <returns>The per-EPROM images.</returns>
    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);

        var lengths = ProgramFileLengths;

        // The split is used only with two or more lengths that add up exactly to the image.
        // Anything else returns the whole image as one file rather than failing: [8192, 8192] over
        // 16384 bytes gives two parts, but over 16000 gives one.
        if (lengths is not { Count: > 1 } || lengths.Sum() != joined.Length)
        {
            return [joined];
        }

        var parts = new List<byte[]>();
        var offset = 0;

        foreach (var length in lengths)
        {
            // The range operator copies, so each part is independent of the joined buffer.
            parts.Add(joined[offset..(offset + length)]);
            offset += length;
        }

        return parts;
    }

    /// <summary>
    /// Reads a profile.
    /// </summary>
    public static Sys85Profile Parse(string json)
    {
        // Deserialize returns null for the JSON literal null, which is reported as an empty
        // profile. Being required, a missing programRomSha1 makes the serializer throw.
        // SchemaVersion is not checked here.
        var profile = JsonSerializer.Deserialize<Sys85Profile>(json, JsonOptions)
                      ?? throw new FormatException("The profile is empty.");

        // The board is compared ordinally and case-sensitively. A file with no board keeps the
        // default and passes.
        if (profile.Board != BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        }

        return profile;
    }

    /// <summary>
    /// The SHA-1 <see cref="ProgramRomSha1"/> names, over files in catalogue order — the same digest
    /// <c>Sys85Rom.Sha1</c> computes over a directory, so a profile fits the card it was written for.
    /// </summary>
    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // The digest runs over the files' concatenated bytes, so [A, B] and [AB] hash the same.
        // Only the order of the bytes matters, not where the file boundaries fall.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);

        foreach (var file in files)
        {
            hash.AppendData(file);
        }

        // This gives uppercase hex, which is why the ROM check compares without regard to case.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// The profile’s switch network, with further inputs closed on it — what another driver is layered
    /// on without a second copy of the wiring.
    /// </summary>
    public Sys85Profile WithSwitchesClosed(IEnumerable<int> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var levels = SwitchLevels();

        foreach (var input in inputs)
        {
            // Inputs for which InputSwitch gives a negative index are skipped silently.
            var (index, bit) = Sys85Board.InputSwitch(input);

            if (index >= 0)
            {
                // OR only closes switches and never opens one that the profile already wires
                // closed.
                levels[index] |= bit;
            }
        }

        // Everything else, including ProgramRomSha1, carries over unchanged. Switches is rewritten
        // as five uppercase two-digit bytes, such as "0A 00 FF 00 00".
        return this with
        {
            Switches = string.Join(" ", levels.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)))
        };
    }

    /// <summary>
    /// Writes the profile.
    /// </summary>
    public string ToJson()
    {
        // Null properties are left out and names are camelCase. Coins is never written, since it
        // is derived from Autoplay.
        return JsonSerializer.Serialize(this, JsonOptions);
    }

    /// <summary>
    /// The switch levels, with unwired switches at their powered-up value of zero.
    /// </summary>
    public byte[] SwitchLevels()
    {
        // The result is always five bytes: missing tokens stay zero, and tokens past the fifth are
        // ignored.
        var levels = new byte[5];

        if (Switches is not null)
        {
            var bytes = Switches.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

            for (var i = 0; i < bytes.Length && i < levels.Length; i++)
            {
                // A token that is not hex throws FormatException, and one above FF, such as "100",
                // throws OverflowException.
                levels[i] = byte.Parse(bytes[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
        }

        return levels;
    }

    /// <summary>
    /// The board configuration this profile + a program image describe.
    /// </summary>
    /// <exception cref="InvalidOperationException">The ROM isn’t the one this profile was written for.</exception>
    public Sys85Configuration ToConfiguration(IReadOnlyList<byte[]> programRoms, byte[] initialRam = null)
    {
        // The digest is over the files as given, so they must be in catalogue order to match.
        var sha = Sha1(programRoms);

        // Hand-edited files may hold lowercase hex, hence the case-insensitive comparison.
        if (!string.Equals(sha, ProgramRomSha1, System.StringComparison.OrdinalIgnoreCase))
        {
            // The profile was written for a card that isn’t the one plugged in.
            throw new System.InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {sha}.");
        }

        // The DIP values are cast to byte, which keeps only the low eight bits: 0x1FF becomes
        // 0xFF.
        return new Sys85Configuration
        {
            ProgramRom = programRoms,
            Scrambled = Scrambled,
            Reels = Reels,
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            Switches = SwitchLevels(),
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            CoinRow = CoinRow,
            SlidePence = Autoplay?.SlidePence,
            InitialRam = initialRam
        };
    }
}
