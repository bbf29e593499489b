using System.Runtime.CompilerServices;
using Sellaren.Cabinet;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>Render-state helpers shared by the cabinet control renderers.</summary>
internal static partial class CabinetRenderHelpers
{
    // Weak side table: per-element renderer state without mutating the element or bloating a record with
    // XAML types. Ids are not unique across a profile + overlay, so per-control identity is required.
    private static readonly ConditionalWeakTable<object, ButtonElement> ControlElements = [];

    /// <summary>True when <paramref name="lamps"/> has the bit <paramref name="mask"/> set at byte <paramref name="port"/>.</summary>
    public static bool IsLatchLit(ReadOnlySpan<byte> lamps, int port, byte mask) =>
        port >= 0 && port < lamps.Length && (lamps[port] & mask) != 0;

    public static int LampLevel(CabinetFrame snapshot, int port, byte mask) => snapshot.LampLevel(port, mask);

    /// <summary>Whether the binding's port and bit are set in the lamp bytes.</summary>
    public static bool Lit(this LampBinding binding, byte[] lamps) => IsLatchLit(lamps, binding.Port, binding.Mask);
    public static int LampLevel(CabinetFrame snapshot, LampBinding binding) => snapshot.LampLevel(binding);

    /// <summary>
    /// A momentary button's lamp level: its wired board latch-lamp when it has one, else its authored lamp,
    /// and the larger of that and the optional second lamp.
    /// </summary>
    public static int ButtonLampLevel(CabinetFrame snapshot, LampBinding binding, (int Port, byte Mask)? boardLamp, (int Port, byte Mask)? second)
    {
        // A wired board lamp replaces the authored binding entirely; the two are never combined.
        var fromBinding = boardLamp is { } b ? snapshot.LampLevel(b.Port, b.Mask) : snapshot.LampLevel(binding);
        // An absent second lamp counts as level 0.
        var fromSecond = second is { } sb ? snapshot.LampLevel(sb.Port, sb.Mask) : 0;
        return Math.Max(fromBinding, fromSecond);
    }

    /// <summary>Associates the renderer's <see cref="ButtonElement"/> with a rendered control.</summary>
    public static void RememberElement(object control, ButtonElement element) =>
        ControlElements.AddOrUpdate(control, element);

    /// <summary>The renderer's element for a previously rendered control, or false if untracked.</summary>
    public static bool TryGetElement(object control, out ButtonElement element)
    {
        // ConditionalWeakTable throws on a null key, so a null control is screened out and
        // reported as untracked.
        if (control is not null && ControlElements.TryGetValue(control, out var tracked))
        {
            element = tracked;
            return true;
        }
        // The null! only fills the out parameter; callers must check the return value before using
        // element.
        element = null!;
        return false;
    }

    /// <summary>A coin chute: a button with a coin, a coin value, a coin channel, or a coin button of the panel.</summary>
    public static bool IsCoinSlot(ButtonElement element) =>
        element.Coin is not null || element.CoinPence is not null || element.CoinChannel is not null
        || element.Button is CabinetButton.Coin1 or CabinetButton.Coin2 or CabinetButton.Coin3;

    /// <summary>A note acceptor: a button with a note or a note value.</summary>
    public static bool IsNoteSlot(ButtonElement element) => element.Note is not null || element.NotePence is not null;

    /// <summary>Money-bearing slot on the cabinet front: a coin chute or note acceptor.</summary>
    public static bool IsMoneySlot(this ButtonElement element) => IsCoinSlot(element) || IsNoteSlot(element);

    /// <summary>Stable identity for deferred-update cancellation: authored <c>id</c>, else the logical button name.</summary>
    public static string ControlKey(object control, CabinetButton button) =>
        TryGetElement(control, out var el) && el.Id.Length > 0
            ? "id:" + el.Id
            : "button:" + button;

    /// <summary>
    /// The visible in-slot label for a money sensor (coin chute / note acceptor), or null when there is none.
    /// An authored coin denomination wins, then the coin pence value; a coin chute without either gets null.
    /// Otherwise an authored note denomination, then the note pence value.
    /// </summary>
    public static string? MoneyLegend(ButtonElement element, Func<CoinDenomination, string> coinLabel)
    {
        // Coin fields are checked before note fields, so an element carrying both shows the coin
        // caption.
        if (element.Coin is { } coin)
            return coinLabel(coin);
        if (element.CoinPence is { } openCoin)
            return PenceLegend(openCoin);
        // A coin chute with no value stops here, so it never picks up a note caption.
        if (IsCoinSlot(element))
            return null;
        if (element.Note is { } note)
            return NoteDenominations.Label(note);
        return element.NotePence is { } pence ? PenceLegend(pence) : null;
    }

    /// <summary>Pence-value slot caption: whole pounds as <c>£N</c>, otherwise <c>Np</c> below £1 or <c>£X.XX</c> above.</summary>
    public static string PenceLegend(int pence)
    {
        // Zero also lands here and reads "£0".
        if (pence % 100 == 0)
            return "£" + (pence / 100); // Whole pounds: "£2"
        // Negative values also land here, so -50 gives "-50p".
        if (pence < 100)
            return pence + "p"; // Sub-pound pence: "10p"
        // Above £1 with odd pence, 250 gives "£2.50"; invariant culture keeps '.' as the separator
        // on any locale.
        return "£" + (pence / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Maps an <see cref="ImageFit"/> to its WinUI <see cref="Microsoft.UI.Xaml.Media.Stretch"/> equivalent.</summary>
    public static Microsoft.UI.Xaml.Media.Stretch ToStretch(this ImageFit fit) => fit switch
    {
        ImageFit.Uniform => Microsoft.UI.Xaml.Media.Stretch.Uniform,
        ImageFit.UniformToFill => Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        ImageFit.None => Microsoft.UI.Xaml.Media.Stretch.None,
        _ => Microsoft.UI.Xaml.Media.Stretch.Fill,
    };
}
