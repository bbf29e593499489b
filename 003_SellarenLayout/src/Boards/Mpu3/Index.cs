using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Sellaren.Core.Boards.Mpu3;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu3;

/// <summary>
/// The meter-sense section holds its input above the low byte, so a section value of 0x0A00 gives
/// input 10; a value of zero or below, or an unpolled section, leaves the input absent.
/// </summary>
public sealed record Mpu3LayoutOptions(int? AuxPort, int? CharacteriserAddress)
{
    /// <summary>Section keys of the relevant .fml records.</summary>
    public const uint MeterSenseSection = 16, AuxSection = 33, CharacteriserSection = 18;

    /// <summary>The meter-sense input; absent when the game doesn't poll it.</summary>
    public int? MeterSenseInput { get; init; }

    /// <summary>Loads the mechanical fit from a game's polled sections; sections the game doesn't poll read as absent.</summary>
    public static Mpu3LayoutOptions FromSections(FmlSections? sections) => new(sections?.Int(AuxSection), sections?.Int(CharacteriserSection))
    {
        MeterSenseInput = sections?.Int(MeterSenseSection) is > 0 and var v ? v >> 8 : null
    };
}

/// <summary>The input a button on this board acts through, and the coin values a credit takes.</summary>
public static class Mpu3Panel
{
    /// <summary>The input the start key pulses when the profile doesn't say otherwise.</summary>
    public const int DefaultStartInput = 9;

    /// <summary>The input a layout button acts through: its own input reference when that names a valid switch
    /// input (otherwise none), else the input of its cabinet button through <see cref="Input(CabinetButton, Mpu3Profile?)"/>.</summary>
    public static int? Input(ButtonElement button, Mpu3Profile? profile)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A button's own input reference wins over its cabinet button. With NumberStyles.None,
        // text such as "-1" or " 9" fails to parse. A reference that fails to parse or names no
        // switch yields null and does not fall back.
        if (button.Input is { } reference)
            return int.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out var input) && Mpu3Board.InputSwitch(input).Input >= 0 ? input : null;
        return Input(button.Button, profile);
    }

    /// <summary>The input a cabinet button acts through: start through the profile (input 9 by default), the
    /// numbered buttons as the cabinet wires them, the autoplay through the autoplay profile's collect input
    /// (input 12 by default); buttons with no action here have none.</summary>
    public static int? Input(CabinetButton button, Mpu3Profile? profile) => button switch
    {
        CabinetButton.Start => profile?.StartInput is >= 0 and var input ? input : DefaultStartInput,
        CabinetButton.Button1 => 4,
        CabinetButton.Button2 => 3,
        CabinetButton.Button3 => 2,
        CabinetButton.Button4 => 1,
        CabinetButton.Autoplay => profile?.Autoplay?.Collect is >= 0 and var collect ? collect : 12,
        CabinetButton.Collect => 10,
        _ => null,
    };

    /// <summary>A coin price as the cabinet shows it — pence under a pound, pounds from 100p.</summary>
    public static string CoinLabel(int pence) => pence < 100
        ? pence.ToString(CultureInfo.InvariantCulture) + "p"
        : "£" + (pence / 100.0).ToString(pence % 100 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>The denomination of a coin worth the given pence; <c>null</c> for none.</summary>
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        5 => CoinDenomination.FivePence,
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        200 => CoinDenomination.TwoPounds,
        _ => null,
    };

    /// <summary>A coin's credit value in pence; 0 for an unknown denomination.</summary>
    public static int Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.FivePence => 5,
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        CoinDenomination.TwoPounds => 200,
        _ => 0,
    };
}

/// <summary>
/// Everything that adapts a game to the Mpu 3 mechanically, and records how that was determined.
/// </summary>
public sealed record Mpu3Profile
{
    /// <summary>The highest format version this build reads.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The board key; a profile says which board it is for.</summary>
    public const string BoardKey = "mpu3";

    /// <summary>The pence of the default coin lines 0 (20p), 1 (10p) and 2 (no coin).</summary>
    private static readonly int[] DefaultCoinPence = [20, 10, 0];

    /// <summary>An indented, camelCase document without nulls, with enum members by name.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>The document's format version.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The board this is for.</summary>
    public string Board { get; init; } = BoardKey;

    /// <summary>SHA-1 (as hex) of the program ROM files in their configured order — what binds the profile to its dump.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The program ROM files' lengths in order, for splitting the MAME-joined set; absent for a single file.</summary>
    public IReadOnlyList<int>? ProgramFileLengths { get; init; }

    /// <summary>The game's reel count.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>The mechanical fit's optional devices.</summary>
    public Mpu3AuxPort AuxPort { get; init; }

    /// <summary>The characteriser's address as hex.</summary>
    public string? CharacteriserAddress { get; init; }

    /// <summary>DIP switch 1.</summary>
    public int Dip1 { get; init; }

    /// <summary>DIP switch 2.</summary>
    public int Dip2 { get; init; }

    /// <summary>The configured closures of the game's input switches, as hex bytes — a switch not listed is open.
    /// Kept as a string so a profile says <c>"switches": "02 00"</c>.</summary>
    public string? Switches { get; init; }

    /// <summary>The input each coin line is wired to; absent ⇒ the board's default coin inputs.</summary>
    public IReadOnlyList<int>? CoinInputs { get; init; }

    /// <summary>The meter-sense input; absent ⇒ none.</summary>
    public int? MeterSenseInput { get; init; }

    /// <summary>The input the start key pulses; below 0 ⇒ <see cref="Mpu3Panel.DefaultStartInput"/>.</summary>
    public int StartInput { get; init; } = -1;

    /// <summary>The game's autoplay profile.</summary>
    public Mpu3AutoplayProfile? Autoplay { get; init; }

    /// <summary>The target payout percentage, if set.</summary>
    public int? SetPercent { get; init; }

    /// <summary>A note for the record: how the values were determined, from what.</summary>
    public string? Provenance { get; init; }

    /// <summary>Reads a saved profile.</summary>
    /// <exception cref="System.FormatException">The document is empty or names a different board.</exception>
    /// <exception cref="System.Text.Json.JsonException">The document isn't valid profile JSON.</exception>
    public static Mpu3Profile Parse(string json)
    {
        // Deserialize returns null only for a literal JSON null; an empty string throws
        // JsonException instead. A missing "board" keeps its default and passes the check below. A
        // missing programRomSha1 fails because the property is required.
        var profile = JsonSerializer.Deserialize<Mpu3Profile>(json, JsonOptions) ?? throw new FormatException("The profile is empty.");
        // Ordinal and case-sensitive, so "MPU3" is rejected.
        if (profile.Board != BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        return profile;
    }

    /// <summary>The SHA-1 of the joined program ROM, as it is stored in a profile: the dump's bytes in their configured order.</summary>
    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Hashing the files in sequence gives the same digest as hashing the joined dump, so a
        // split set and its joined form match one stored hash.
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA1);
        foreach (var file in files) sha.AppendData(file);
        // Produces uppercase hex; ToConfiguration compares case-insensitively, so a lowercase
        // stored hash still matches.
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>This profile with the switches of the given inputs closed as well.</summary>
    public Mpu3Profile WithSwitchesClosed(IEnumerable<int> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Starts from the current levels, so existing closures stay closed; closing an input twice
        // changes nothing.
        var levels = SwitchLevels();
        foreach (var input in inputs)
        {
            var (index, mask) = Mpu3Board.InputSwitch(input);
            // An input with no switch reports a negative index and is skipped.
            if (index >= 0) levels[index] |= mask;
        }
        // Always writes all six bytes, for example "02 00 00 00 00 00".
        return this with { Switches = string.Join(" ", levels.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))) };
    }

    /// <summary>The profile as a saved document.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The game's input switch levels: open except for the configured closures.</summary>
    public byte[] SwitchLevels()
    {
        // Six bytes of levels. A shorter string leaves the remaining bytes open, and extra bytes
        // are dropped.
        var levels = new byte[6];
        if (Switches is { Length: > 0 } bytes)
        {
            // Only spaces are removed; any other separator, or an odd digit count, makes
            // FromHexString throw FormatException.
            var state = System.Convert.FromHexString(bytes.Replace(" ", string.Empty, StringComparison.Ordinal));
            System.Array.Copy(state, levels, System.Math.Min(state.Length, levels.Length));
        }
        return levels;
    }

    /// <summary>
    /// Pairs each coin line's input with its pence, at most eight lines, and drops lines worth
    /// nothing.
    /// </summary>
    public IReadOnlyList<(int Input, int Pence)> Coins()
    {
        var lines = CoinInputs ?? Mpu3Board.DefaultCoinInputs;
        var coins = new List<(int Input, int Pence)>();
        for (var line = 0; line < lines.Count && line < 8; line++)
        {
            // An autoplay coin entry for the line sets its pence, and the first entry wins if
            // several name it. Otherwise the default pence apply only with the board's default
            // inputs. With custom inputs, a line lacking an entry is worth 0 and is skipped.
            var pence = Autoplay?.Coins.FirstOrDefault(c => c.Line == line)?.Pence
                ?? (CoinInputs is null && line < DefaultCoinPence.Length ? DefaultCoinPence[line] : 0);
            if (pence > 0) coins.Add((lines[line], pence));
        }
        return coins;
    }

    /// <summary>The program ROM as its configured files — a set dump joined in order (chip 1 upward).</summary>
    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);
        // A null or empty length list means the dump is one file.
        if (ProgramFileLengths is not { Count: > 0 } lengths) return [joined];
        // The lengths must all be positive and sum exactly to the dump, for example 65536 + 65536
        // for a 131072-byte set. An int overflow in Sum throws OverflowException.
        if (lengths.Sum() != joined.Length || lengths.Any(l => l <= 0))
            throw new InvalidDataException($"The game ROM ({joined.Length} bytes) is not the {lengths.Count} program ROM files the profile lists.");
        var files = new List<byte[]>(lengths.Count);
        var offset = 0;
        foreach (var length in lengths)
        {
            // Each file is its own copy, so later changes to the joined buffer don't reach it.
            files.Add(joined.AsSpan(offset, length).ToArray());
            offset += length;
        }
        return files;
    }

    /// <summary>The characteriser's address as a number; <c>null</c> for a record with none.</summary>
    public ushort? CharacteriserAddressValue() => CharacteriserAddress is { Length: > 0 } address
        ? ushort.Parse(address, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
        : null;

    /// <summary>The machine build this profile describes, given the dump it is for.</summary>
    /// <exception cref="InvalidOperationException">The profile is for a different ROM than the one given.</exception>
    public Mpu3Configuration ToConfiguration(IReadOnlyList<byte[]> programRoms, byte[]? initialRam = null)
    {
        // The binding check runs before anything is built, so a profile never configures a machine
        // for a different dump.
        var actual = Sha1(programRoms);
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {actual}.");

        // Switches and Coins are recomputed here, giving each configuration its own arrays.
        return new Mpu3Configuration
        {
            ProgramRom = programRoms,
            Reels = Reels,
            AuxPort = AuxPort,
            CharacteriserAddress = CharacteriserAddressValue(),
            Switches = SwitchLevels(),
            Dip1 = Dip1,
            Dip2 = Dip2,
            CoinInputs = CoinInputs,
            Coins = Coins(),
            MeterSenseInput = MeterSenseInput,
            SlidePence = Autoplay?.SlidePence,
            InitialRam = initialRam,
        };
    }
}
