using Sellaren.Core.Boards;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet;

/// <summary>
/// Reads a game's live <b>credit</b> and <b>bank</b> figures from a board's rendered <see cref="IBoard.Nvram"/> through the
/// <see cref="MoneyProfile"/> a layout declares — the host's credit/bank readout.
/// </summary>
/// <remarks>
/// A layout's money profile points each figure at the NVRAM cells where a game keeps it. This folds that profile into a <b>live</b>
/// <see cref="CabinetWiring.Money"/> reader, so a host's meters track the game. A machine with no money profile keeps its wiring's own reader. <br/>
/// <b>UFM-SA-OWN-0169 / -0170 (wired, partial) / -0171</b>
/// </remarks>
public static class CabinetMoney
{
    /// <summary>
    /// <c>UFM-SA-OWN-0166</c> — a credit/bank reader built from the set's declared money profile, or
    /// <paramref name="fallback"/> when the set declared none. <br/>
    /// <b>UFM-SA-OWN-0241</b>
    /// </summary>
    /// <remarks>
    /// The reader re-reads the NVRAM <b>live</b> on each call, so a host can poll it.
    /// </remarks>
    public static Func<(int? Credit, int? Bank)>? Prefer(IBoardSet set, IBoard board, long ramBase, Func<(int? Credit, int? Bank)>? fallback)
    {
        ArgumentNullException.ThrowIfNull(set);

        return Prefer(set.Money, board, ramBase, fallback);
    }

    /// <summary>A credit/bank reader built from <paramref name="money"/>, or <paramref name="fallback"/> when it is <see langword="null"/>.</summary>
    /// <param name="ramBase">The base address the profile's cells are resolved against.</param>
    /// <returns>
    /// <c>fallback</c> when <paramref name="money"/> is <see langword="null"/> (no profile declared), otherwise a reader summing the machine's credit
    /// cells and bank cells off the rendered NVRAM.
    /// </returns>
    public static Func<(int? Credit, int? Bank)>? Prefer(MoneyProfile? money, IBoard board, long ramBase, Func<(int? Credit, int? Bank)>? fallback = null)
    {
        // Checked before the profile test, so even the path that returns the fallback needs a
        // board.
        ArgumentNullException.ThrowIfNull(board);

        if (money is null)
        {
            return fallback;
        }

        // The cells are resolved against ramBase once, here, and captured by the reader. Every
        // later call reuses them, so a different base needs a new reader.
        IReadOnlyList<MoneyCell> credit = money.CreditCells(ramBase);
        IReadOnlyList<MoneyCell> bank = money.BankCells(ramBase);
        return () =>
        {
            // Taken fresh on each call, so every poll sees the board's current NVRAM rather than a
            // snapshot made when the reader was built.
            ReadOnlySpan<byte> nvram = board.Nvram;

            // Credit comes only from the profile. The fallback supplies just the bank figure, and
            // only when the profile lists no bank cells; with no fallback either, Bank is null.
            return (
                Credit: Clamp(MoneyCell.Sum(credit, nvram)),
                // No bank figure of its own → take the fallback's one.
                Bank: bank.Count > 0 ? Clamp(MoneyCell.Sum(bank, nvram)) : fallback?.Invoke().Bank);
        };
    }

    /// <summary>
    /// <c>UFM-SA-OWN-0169 / -0170 / -0171</c> <br/>
    /// <b>UFM-SA-OWN-0242</b>
    /// </summary>
    /// <remarks>
    /// Folds a set's declared money profile into a wiring's credit/bank readout, resolving the cells against
    /// <see cref="ICabinetPlatform.MoneyRamBaseFor"/>; a set with no money profile leaves the wiring unchanged.
    /// </remarks>
    public static CabinetWiring Apply(CabinetWiring wiring, ICabinetPlatform platform, IBoardSet set, IBoard board)
    {
        ArgumentNullException.ThrowIfNull(wiring);
        ArgumentNullException.ThrowIfNull(platform);
        ArgumentNullException.ThrowIfNull(set);

        // With no profile the same wiring comes back and MoneyRamBaseFor is never called.
        // Otherwise the wiring's old reader becomes the fallback that fills a missing bank figure.
        return set.Money is null
            ? wiring
            : wiring with { Money = Prefer(set, board, platform.MoneyRamBaseFor(board), wiring.Money) };
    }

    /// <summary>A game's BCD figure, reported as a meter reading (int); capped rather than wrapped on one too large to fit.</summary>
    private static int? Clamp(long? pence) =>
        pence is long value ? (int)Math.Clamp(value, int.MinValue, int.MaxValue) : null;
}
