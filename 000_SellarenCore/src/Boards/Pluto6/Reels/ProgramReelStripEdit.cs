using System.Globalization;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Core.Boards.Pluto6.Reels;

/// <summary>
/// The reel strips an operator enters by hand on a program's record. A hand-entered strip stands
/// over the detected strip of its reel; every edit hands back a new record, or the same one when
/// it changes nothing.
/// </summary>
public static class ProgramReelStripEdit
{
    /// <summary>The record to edit: the one given, else a fresh one for the program.</summary>
    public static ProgramRecord EnsureRecord(ProgramRecord? record, string sha256, string title, ProgramRole role)
        => record ?? new ProgramRecord { Sha256 = sha256, Title = title, Role = role };

    /// <summary>The bank of artwork a reel draws from: its strip's, else <c>reel{n}</c>.</summary>
    public static string BankOf(ProgramRecord? record, int reel)
        => (Manual(record, reel) ?? Detected(record, reel))?.Bank
            ?? string.Create(CultureInfo.InvariantCulture, $"reel{reel + 1}");

    /// <summary>The stops a reel shows: the hand-entered strip, else the detected one, else none.</summary>
    public static IReadOnlyList<string> EffectiveSymbols(ProgramRecord? record, int reel)
        => (Manual(record, reel) ?? Detected(record, reel))?.Symbols ?? [];

    public static bool IsHandEntered(ProgramRecord? record, int reel) => Manual(record, reel) is not null;

    public static bool IsDetected(ProgramRecord? record, int reel) => Detected(record, reel) is not null;

    /// <summary>
    /// Opens a reel for entry: its detected stops, else <paramref name="existing"/> stops named
    /// <c>Stop 1</c>, <c>Stop 2</c>... A reel already entered is left as it is.
    /// </summary>
    public static ProgramRecord Begin(ProgramRecord record, int reel, int existing)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (IsHandEntered(record, reel))
        {
            return record;
        }

        var symbols = Detected(record, reel)?.Symbols ?? Stops(0, Math.Max(1, existing));
        return WithManual(record, reel, [.. symbols]);
    }

    /// <summary>Sizes a reel's strip: stops past the end go, new ones are named by their number.</summary>
    public static ProgramRecord SetCount(ProgramRecord record, int reel, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        var symbols = Strip(record, reel);
        return symbols.Count == count
            ? record
            : WithManual(record, reel, [.. symbols.Take(count), .. Stops(symbols.Count, count)]);
    }

    public static ProgramRecord SetSlot(ProgramRecord record, int reel, int slot, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var symbols = Strip(record, reel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)slot, (uint)symbols.Count, nameof(slot));
        if (string.Equals(symbols[slot], name, StringComparison.Ordinal))
        {
            return record;
        }

        var changed = symbols.ToList();
        changed[slot] = name;
        return WithManual(record, reel, changed);
    }

    public static ProgramRecord Move(ProgramRecord record, int reel, int from, int to)
    {
        var symbols = Strip(record, reel).ToList();
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)from, (uint)symbols.Count, nameof(from));
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)to, (uint)symbols.Count, nameof(to));
        if (from == to)
        {
            return record;
        }

        var moved = symbols[from];
        symbols.RemoveAt(from);
        symbols.Insert(to, moved);
        return WithManual(record, reel, symbols);
    }

    /// <summary>Puts a copy of a stop straight after it.</summary>
    public static ProgramRecord Duplicate(ProgramRecord record, int reel, int slot)
    {
        var symbols = Strip(record, reel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)slot, (uint)symbols.Count, nameof(slot));
        return Insert(record, reel, slot + 1, symbols[slot]);
    }

    /// <summary>Puts a stop in at <paramref name="slot"/>; the slot past the last adds it at the end.</summary>
    public static ProgramRecord Insert(ProgramRecord record, int reel, int slot, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var symbols = Strip(record, reel).ToList();
        ArgumentOutOfRangeException.ThrowIfGreaterThan((uint)slot, (uint)symbols.Count, nameof(slot));
        symbols.Insert(slot, name);
        return WithManual(record, reel, symbols);
    }

    /// <summary>Takes a stop out; a strip's last stop stays.</summary>
    public static ProgramRecord Delete(ProgramRecord record, int reel, int slot)
    {
        var symbols = Strip(record, reel).ToList();
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)slot, (uint)symbols.Count, nameof(slot));
        if (symbols.Count == 1)
        {
            return record;
        }

        symbols.RemoveAt(slot);
        return WithManual(record, reel, symbols);
    }

    /// <summary>Adds a symbol to each bank that lacks it.</summary>
    public static ProgramRecord AddSymbol(ProgramRecord record, IEnumerable<string> banks, string name)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var added = banks.Distinct(StringComparer.Ordinal)
            .Where(bank => Find(record, bank, name) is null)
            .Select(bank => new ProgramReelSymbolDefinition(bank, name))
            .ToList();
        return added.Count == 0
            ? record
            : WithStrips(record, strips => strips with { ManualSymbols = [.. strips.ManualSymbols ?? [], .. added] });
    }

    /// <summary>Takes a symbol added by hand out of its bank.</summary>
    public static ProgramRecord RemoveSymbol(ProgramRecord record, string bank, string name)
    {
        ArgumentNullException.ThrowIfNull(record);
        return Find(record, bank, name) is not { } found
            ? record
            : WithStrips(record, strips => strips with { ManualSymbols = [.. strips.ManualSymbols!.Where(symbol => symbol != found)] });
    }

    /// <summary>Drops a reel's hand-entered strip, so it shows what was detected.</summary>
    public static ProgramRecord ResetToDetected(ProgramRecord record, int reel)
    {
        ArgumentNullException.ThrowIfNull(record);
        return !IsHandEntered(record, reel)
            ? record
            : WithStrips(record, strips => strips with { Manual = [.. strips.Manual!.Where(strip => strip.RomReelIndex != reel)] });
    }

    /// <summary>A symbol added by hand to a bank.</summary>
    public static ProgramReelSymbolDefinition? Find(ProgramRecord? record, string bank, string name)
        => SymbolsIn(record, bank).FirstOrDefault(symbol => string.Equals(symbol.Name, name, StringComparison.Ordinal));

    /// <summary>The symbols added by hand to a bank.</summary>
    public static IReadOnlyList<ProgramReelSymbolDefinition> SymbolsIn(ProgramRecord? record, string bank)
        => [.. (record?.Strips?.ManualSymbols ?? []).Where(symbol => string.Equals(symbol.Bank, bank, StringComparison.Ordinal))];

    private static ProgramReelStrip? Manual(ProgramRecord? record, int reel)
        => record?.Strips?.Manual?.FirstOrDefault(strip => strip.RomReelIndex == reel);

    private static ProgramReelStrip? Detected(ProgramRecord? record, int reel)
        => record?.Strips?.Strips.FirstOrDefault(strip => strip.RomReelIndex == reel);

    /// <summary>The strip being edited: the hand-entered one, else what <see cref="Begin"/> would open.</summary>
    private static IReadOnlyList<string> Strip(ProgramRecord record, int reel)
    {
        ArgumentNullException.ThrowIfNull(record);
        return Manual(record, reel)?.Symbols ?? Detected(record, reel)?.Symbols ?? Stops(0, 1);
    }

    private static string[] Stops(int from, int to)
        => [.. Enumerable.Range(from, Math.Max(0, to - from)).Select(stop => string.Create(CultureInfo.InvariantCulture, $"Stop {stop + 1}"))];

    private static ProgramRecord WithManual(ProgramRecord record, int reel, IReadOnlyList<string> symbols)
    {
        var strip = new ProgramReelStrip(reel, BankOf(record, reel), symbols);
        return WithStrips(record, strips => strips with
        {
            Manual = [.. (strips.Manual ?? []).Where(manual => manual.RomReelIndex != reel), strip],
        });
    }

    private static ProgramRecord WithStrips(ProgramRecord record, Func<ProgramReelStrips, ProgramReelStrips> change)
        => record with { Strips = change(record.Strips ?? new ProgramReelStrips()) };
}

/// <summary>Renames a symbol of a bank on a program's record.</summary>
public static class ProgramReelSymbolEdit
{
    /// <summary>
    /// The record with <paramref name="from"/> called <paramref name="to"/> in
    /// <paramref name="bank"/>: on every strip of the bank, among the symbols added by hand, and
    /// over the name any catalogue gives it.
    /// </summary>
    public static ProgramRecord Rename(ProgramRecord record, string bank, string from, string to)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(to);
        if (string.Equals(from, to, StringComparison.Ordinal))
        {
            return record;
        }

        var strips = record.Strips ?? new ProgramReelStrips();
        IReadOnlyList<ProgramReelStrip> Renamed(IReadOnlyList<ProgramReelStrip> list) => [.. list.Select(strip =>
            strip.Bank == bank ? strip with { Symbols = [.. strip.Symbols.Select(name => name == from ? to : name)] } : strip)];
        var renames = (strips.Renames ?? []).ToList();
        var earlier = renames.FindIndex(rename => rename.Bank == bank && rename.To == from);
        if (earlier >= 0)
        {
            renames[earlier] = renames[earlier] with { To = to };
        }
        else
        {
            renames.Add(new ProgramReelSymbolRename(bank, from, to));
        }

        return record with
        {
            Strips = strips with
            {
                Strips = Renamed(strips.Strips),
                Manual = strips.Manual is null ? null : Renamed(strips.Manual),
                ManualSymbols = strips.ManualSymbols?.Select(symbol =>
                    symbol.Bank == bank && symbol.Name == from ? symbol with { Name = to } : symbol).ToList(),
                Renames = renames,
            },
        };
    }
}
