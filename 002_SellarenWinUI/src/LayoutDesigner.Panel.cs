using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Layout;
using Sellaren.Layout.Editing;

namespace Sellaren.WinUI;

/// <summary>Rows of the property panel that act on the element beyond a single field.</summary>
internal sealed partial class LayoutDesigner
{
    /// <summary>Colour-picker flyouts open over the panel; the picker commits once, at close.</summary>
    private int _flyoutHolds;

    private void BeginFlyoutHold() => _flyoutHolds++;

    private void EndFlyoutHold() => _flyoutHolds = Math.Max(0, _flyoutHolds - 1);

    /// <summary>
    /// Where a segment glass sits in its channel's digit stream: which digits, counted from 0, of
    /// how many the channel holds now.
    /// </summary>
    private static string DigitStreamText(int channel, int byteOffset, int givenDigits, int digitsPerChannel)
    {
        var last = byteOffset + Math.Max(1, givenDigits) - 1;
        var reach = last < digitsPerChannel ? "" : $" (the channel holds only {digitsPerChannel})";
        return $"Channel {channel}: digits {byteOffset} to {last} of {digitsPerChannel}{reach}";
    }

    /// <summary>Drops sample coins into the tray the element draws, to preview its animation.</summary>
    private void DropPreviewCoins(EditorElement vm)
    {
        if (_controlById.TryGetValue(vm.Id, out var control) && control is PayoutChuteView chute) chute.Preview();
    }

    /// <summary>Takes the previewed coins out of every tray.</summary>
    private void ClearPreviewCoins()
    {
        foreach (var chute in _controlById.Values.OfType<PayoutChuteView>()) chute.Clear();
    }

    /// <summary>Whether the element has artwork whose natural box differs from its own.</summary>
    private bool HasSizableArtwork(EditorElement vm) =>
        NaturalBox(vm, NaturalArtworkSize.ArtworkOf(vm.Source)) is not null;

    /// <summary>
    /// Binds blend line <paramref name="line"/> to a lamp (the lamp's own binding is line 0);
    /// picking none removes the line.
    /// </summary>
    private void SetBlendLampFromPanel(EditorElement vm, int line, LampBinding? lamp)
    {
        CommitIf<LampElement>(vm, s => s with { Blend = EditLine(s.Blend, line - 1, l => lamp is null ? null! : l with { Lamp = lamp }) });
        UpdatePropertyPanel();
    }

    /// <summary>Sets the colour blend line <paramref name="index"/> adds; null is the lamp's On colour.</summary>
    private void SetBlendColorFromPanel(EditorElement vm, int index, string? colour) =>
        CommitIf<LampElement>(vm, s => s with { Blend = EditLine(s.Blend, index, l => l with { LitColour = colour }) });

    /// <summary>Adds a blend line, bound to the first lamp until another is picked.</summary>
    private void AddBlendLineFromPanel(EditorElement vm)
    {
        CommitIf<LampElement>(vm, s => s with { Blend = (s.Blend ?? []).Append(new LampBlend()).ToList() });
        UpdatePropertyPanel();
    }

    private static ((byte[] Pixels, int Width, int Height) Lit, (byte[] Pixels, int Width, int Height) Unlit) DecodeLitPair(
        byte[] litBytes, byte[] unlitBytes) =>
        new LitMaskPreviewState { litBytes = litBytes, unlitBytes = unlitBytes }.DecodeBoth();

    /// <summary>Draws the lit picture over the unlit one and the mask as they would stand, and says what was found.</summary>
    private static void RenderLitMaskPreview(
        (byte[] Pixels, int Width, int Height) lit, (byte[] Pixels, int Width, int Height) unlit,
        LitMaskSettings settings, bool fromSolid, WriteableBitmap litBitmap, WriteableBitmap maskBitmap, TextBlock found)
    {
        var preview = LitMaskPicture.Preview(lit.Pixels, lit.Width, lit.Height, unlit.Pixels, unlit.Width, unlit.Height, settings, fromSolid);
        Fill(litBitmap, preview.Lit);
        Fill(maskBitmap, preview.Mask);
        found.Text = preview.Result.IsEmpty
            ? "Nothing changes this much between the two pictures: applied, the lamp would never show lit. Lower the threshold."
            : preview.Result.IsNearlyAll
                ? $"Nearly all of the box ({preview.Result.LampShare:P0}) changes, so the mask hides little. Raise the threshold if the surround should stay unlit."
                : $"{preview.Result.LampShare:P0} of the box is lamp light.";
    }

    /// <summary>The lit picture with its see-through parts made solid; null when it has none.</summary>
    private static byte[]? SolidLitPicture(byte[] litBytes) => LitMaskPicture.Solid(litBytes);
}
