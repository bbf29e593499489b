namespace Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>The checks a record must pass before it is trusted.</summary>
public static class ProgramRecordValidation
{
    /// <summary>Refuses a record that could not describe a real program.</summary>
    /// <exception cref="InvalidDataException">What is wrong with it.</exception>
    public static void Validate(ProgramRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.Sha256 is not { Length: 64 } sha || !sha.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("A program record must be filed under a 64-digit hex SHA-256.");
        }

        if (record.Plugs is { } plugs
            && (plugs.PercentageKey is < 0 or > 15 || plugs.StakeKey is < 0 or > 7 || plugs.JackpotKey is < 0 or > 15))
        {
            throw new InvalidDataException(
                $"The plug set {plugs.PercentageKey}:{plugs.StakeKey}:{plugs.JackpotKey} is out of range: percentage and jackpot keys run 0-15, the stake key 0-7.");
        }

        foreach (var button in record.Buttons ?? [])
        {
            if (string.IsNullOrWhiteSpace(button.Input) || button.Line is < 0 or > 31)
            {
                throw new InvalidDataException($"The button '{button.Input}' needs an input name and a line from 0 to 31.");
            }
        }

        foreach (var reel in record.Reels ?? [])
        {
            if (reel.RomReelIndex < 0 || reel.Symbols <= 0 || reel.StepsPerSymbol <= 0)
            {
                throw new InvalidDataException($"Reel {reel.RomReelIndex} needs a stop count and steps per stop above zero.");
            }
        }

        if (record.Strips is { } strips)
        {
            Unique(strips.Strips, "detected");
            Unique(strips.Manual ?? [], "hand-entered");
        }
    }

    private static void Unique(IReadOnlyList<ProgramReelStrip> strips, string kind)
    {
        foreach (var strip in strips)
        {
            if (strip.RomReelIndex < 0 || strip.Symbols is null || string.IsNullOrEmpty(strip.Bank))
            {
                throw new InvalidDataException($"A {kind} strip needs a reel, a bank and its stops.");
            }
        }

        if (strips.GroupBy(strip => strip.RomReelIndex).FirstOrDefault(group => group.Count() > 1) is { } twice)
        {
            throw new InvalidDataException($"Reel {twice.Key} has two {kind} strips.");
        }
    }
}
