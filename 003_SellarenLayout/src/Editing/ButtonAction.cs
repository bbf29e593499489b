using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Editing;

/// <summary>
/// What one right-click choice does to the slot it was chosen from.
/// </summary>
/// <remarks>
/// A choice either keeps the slot as it is, or sets the one piece of money it waits for
/// (a coin, a coin channel or a note), or falls back to a cabinet button. Setting one
/// piece clears the others.
/// </remarks>
public sealed record ButtonAction(string Label)
{
    /// <summary>The wording shown in the menu.</summary>
    public string Label { get; init; } = Label;

    /// <summary>The button pressed when this choice carries no piece of money.</summary>
    public CabinetButton? Button { get; init; }

    /// <summary>A coin denomination.</summary>
    public CoinDenomination? Coin { get; init; }

    /// <summary>A coin channel number from 1 upward.</summary>
    public int? CoinChannel { get; init; }

    /// <summary>A note denomination.</summary>
    public NoteDenomination? Note { get; init; }

    /// <summary>The value, in pence, of a note outside the denomination set.</summary>
    public int? NotePence { get; init; }

    /// <summary>
    /// The label alone: choosing it leaves the slot as it is.
    /// </summary>
    public bool KeepsSlot { get; init; }

    /// <summary>This slot after the choice.</summary>
    public ButtonElement ApplyTo(ButtonElement source)
    {
        // A slot whose own label is chosen comes back as the same instance, so its CoinPence,
        // channel and coin all stay.
        System.ArgumentNullException.ThrowIfNull(source);
        if (KeepsSlot) return source;

        // The checks run coin, then channel, then note. A choice carrying more than one piece
        // therefore sets only the first, and clears the rest.
        if (Coin is { } coin)
            return source with
            {
                Coin = coin,
                CoinPence = null,
                CoinChannel = null,
                Note = null,
                NotePence = null,
            };
        // Choosing a channel clears Coin. After that, SlotLabel finds no coin to name beside the
        // channel, unless CoinPence is set.
        if (CoinChannel is { } channel)
            return source with
            {
                CoinChannel = channel,
                Coin = null,
                CoinPence = null,
                Note = null,
                NotePence = null,
            };
        // Either note field alone is enough. Both are copied as given, so a choice holding only
        // NotePence leaves Note null.
        if (Note is not null || NotePence is not null)
            return source with
            {
                Note = Note,
                NotePence = NotePence,
                Coin = null,
                CoinPence = null,
                CoinChannel = null,
            };

        // A choice with no button keeps the slot's own button. Every piece of money is cleared
        // either way.
        return source with
        {
            Button = Button ?? source.Button,
            Coin = null,
            CoinPence = null,
            CoinChannel = null,
            Note = null,
            NotePence = null,
        };
    }
}

/// <summary>
/// The editor's choices for one slot.
/// </summary>
/// <remarks>
/// The slot's own label first (when it has one), then the cabinet buttons, then the coin values, the coin channels
/// when they are offered, then the notes.
/// </remarks>
public static class ButtonActions
{
    /// <summary>
    /// The value, in pence, of the £50 note offered after the note denominations.
    /// </summary>
    public const int FiftyPoundNotePence = 5_000;

    /// <summary>
    /// The number of coin channels offered at least; a slot already pointed at a higher channel widens the offer to it.
    /// </summary>
    public const int CoinChannelCount = 6;

    /// <summary>
    /// The choices for a slot.
    /// </summary>
    public static IReadOnlyList<ButtonAction> For(ButtonElement button, bool offerChannels)
    {
        System.ArgumentNullException.ThrowIfNull(button);

        var choices = new List<ButtonAction>();

        // The slot's current wording is the first choice, and choosing it changes nothing.
        var slot = SlotLabel(button);
        // SlotLabel gives a label only when CoinPence is set, or a coin and a channel are both
        // set. A plain coin slot is matched by its coin choice instead.
        if (slot is not null)
        {
            choices.Add(new ButtonAction(slot)
            {
                KeepsSlot = true,
            });
        }

        foreach (var value in Enum.GetValues<CabinetButton>())
            choices.Add(new ButtonAction($"Press {value}") { Button = value });

        foreach (var value in Enum.GetValues<CoinDenomination>())
            choices.Add(new ButtonAction($"Insert {CoinLabel(value)}") { Coin = value });

        // A slot pointed at a channel higher than the default count gets the offer widened up to that channel.
        if (offerChannels || button.CoinChannel is not null)
        {
            // A slot on channel 9 gets channels 1 to 9. A channel of 6 or less, or one below 1,
            // still gets 1 to 6. The offer appears even when offerChannels is false, so Current
            // can find the slot's channel.
            var channels = Math.Max(CoinChannelCount, button.CoinChannel ?? 0);
            for (var index = 1; index <= channels; index++)
                choices.Add(new ButtonAction($"Insert a coin on channel {index}") { CoinChannel = index });
        }

        foreach (var value in Enum.GetValues<NoteDenomination>())
            choices.Add(new ButtonAction($"Insert {NoteDenominations.Label(value)} note") { Note = value });

        // The £50 note is always added, so the list is never empty and Current's choices[0]
        // fallback always has an entry.
        choices.Add(new ButtonAction($"Insert {PenceLabel(FiftyPoundNotePence)} note") { NotePence = FiftyPoundNotePence });
        // A pence-only note is added only when no listed note has the same value. A slot at 5000
        // pence reuses the £50 choice rather than listing it twice.
        if (button.NotePence is { } pence && button.Note is null
            && !choices.Any(choice => NoteValue(choice) == pence))
            choices.Add(new ButtonAction($"Insert {PenceLabel(pence)} note") { NotePence = pence });

        return choices;
    }

    /// <summary>
    /// The choice a slot waits for now: the one whose piece it carries.
    /// </summary>
    /// <remarks>
    /// When no choice matches, the first of them is taken.
    /// </remarks>
    public static ButtonAction Current(IReadOnlyList<ButtonAction> choices, ButtonElement button)
    {
        // The order of the checks is the precedence. The own-label choice wins whenever it exists,
        // and the button match comes last. An empty list throws at choices[0].
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(button);

        // The slot's own wording comes before any of the pieces it asks for.
        return choices.FirstOrDefault(choice => choice.KeepsSlot)
            ?? (button.Coin is { } coin ? choices.FirstOrDefault(choice => choice.Coin == coin) : null)
            ?? (button.CoinChannel is { } channel ? choices.FirstOrDefault(choice => choice.CoinChannel == channel) : null)
            ?? (button.Note is { } note ? choices.FirstOrDefault(choice => choice.Note == note) : null)
            ?? (button.NotePence is { } pence ? choices.FirstOrDefault(choice => NoteValue(choice) == pence) : null)
            ?? choices.FirstOrDefault(choice => choice.Button == button.Button)
            ?? choices[0];
    }

    /// <summary>A value in pence as it is printed: "£1.50", "£2" or "50p".</summary>
    public static string PenceLabel(int pence) => pence >= 100 && pence % 100 != 0
        ? string.Create(CultureInfo.InvariantCulture, $"£{pence / 100}.{pence % 100:D2}")
        : pence >= 100
            ? string.Create(CultureInfo.InvariantCulture, $"£{pence / 100}")
            : string.Create(CultureInfo.InvariantCulture, $"{pence}p");

    /// <summary>
    /// Tokens and foreign coins show their own label, not a pence value.
    /// </summary>
    private static string CoinLabel(CoinDenomination coin) =>
        CoinDenominations.IsToken(coin) || CoinDenominations.IsForeign(coin)
            ? CoinDenominations.Label(coin)
            : PenceLabel(CoinDenominations.Pence(coin));

    /// <summary>
    /// What this slot reads, said as the coin it waits for; null when it waits for no coin value.
    /// </summary>
    private static string? SlotLabel(ButtonElement button)
    {
        // CoinPence is named before the coin, so a slot with both reads as its pence value.
        var value = button.CoinPence is { } pence ? PenceLabel(pence)
            : button.CoinChannel is not null && button.Coin is { } coin ? CoinLabel(coin)
            : null;
        if (value is null) return null;

        return button.CoinChannel is { } channel
            ? $"Insert a {value} coin on channel {channel} (this slot)"
            : $"Insert a {value} coin (this slot's value)";
    }

    /// <summary>
    /// A denomination and a pence-only note of equal value compare as equal here.
    /// </summary>
    private static int? NoteValue(ButtonAction choice) =>
        choice.NotePence ?? (choice.Note is { } note ? NoteDenominations.Pence(note) : null);
}
