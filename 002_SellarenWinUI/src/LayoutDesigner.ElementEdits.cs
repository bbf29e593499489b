/*
 * Helper objects for the layout designer's property panel. Each one carries the designer, the
 * edited EditorElement and one captured value. It builds a modified copy of a layout element
 * record with a `with` expression and hands that copy to CommitIf or CommitSource. Lamp overlay,
 * segment display, reel, button and lamp setters clamp or normalise their inputs before copying.
 * LitMaskPreviewState caches the two decoded pictures and redraws the mask preview from them
 * whenever its sliders or checkbox change. NamedInputPicker rebuilds a filtered list of the
 * board's named inputs, and PhotoPinToggle attaches or removes an element's photo anchor.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Composition;
using Microsoft.UI.System;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Sellaren.Core;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Windows.ApplicationModel.DataTransfer;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    private sealed partial class LampOverlayEditor
{
/// <summary>
/// Designer whose CommitIf receives every edit built below; vm is the element the edits are
/// committed for.
/// </summary>
public LayoutDesigner designer;

public EditorElement vm;

/// <summary>
/// If the lamp has no overlay, the source is returned unchanged, so picking a mode never creates an
/// overlay; an existing one is copied with only Mode replaced.
/// </summary>
internal void SetOverlayMode(Sellaren.Layout.LampOverlayMode mode)
{
										designer.CommitIf<Sellaren.Layout.LampElement>(vm, delegate (Sellaren.Layout.LampElement source)
										{
											Sellaren.Layout.LampOverlay overlay = source.Overlay;
											return (overlay == null) ? source : (source with {
												Overlay = overlay with
												{
													Mode = mode
												}
											});
										});
}

/// <summary>
/// Opacity is clamped to 0..1 before copying, e.g. 1.4 becomes 1.0 and -0.2 becomes 0.0. As with
/// the mode, a lamp without an overlay is returned untouched.
/// </summary>
internal void SetOverlayOpacity(double value)
{
										designer.CommitIf<Sellaren.Layout.LampElement>(vm, delegate (Sellaren.Layout.LampElement source)
										{
											Sellaren.Layout.LampOverlay overlay = source.Overlay;
											return (overlay == null) ? source : (source with {
												Overlay = overlay with
												{
													Opacity = Math.Clamp(value, 0.0, 1.0)
												}
											});
										});
}
}

/// <summary>
/// Holds an image path whose Apply method sets or removes a lamp's overlay image.
/// </summary>
private sealed class LampOverlayImageEdit
{
public string path;

internal Sellaren.Layout.LampElement Apply(Sellaren.Layout.LampElement source)
{
										// A null or empty path drops the whole overlay, mode and
										// opacity included. Otherwise the existing overlay, or a
										// new default LampOverlay, is copied with Image set, so
										// earlier mode and opacity survive.
										return source with { Overlay = ((path == null || path.Length <= 0) ? null : ((source.Overlay ?? new Sellaren.Layout.LampOverlay()) with
										{
											Image = path
										})) };
}
}

/// <summary>
/// Apply follows the same rule as SetOverlayMode: no overlay means no change.
/// </summary>
private sealed class LampOverlayModeEdit
{
public Sellaren.Layout.LampOverlayMode mode;

internal Sellaren.Layout.LampElement Apply(Sellaren.Layout.LampElement source)
{
										Sellaren.Layout.LampOverlay overlay = source.Overlay;
										return (overlay == null) ? source : (source with {
											Overlay = overlay with
											{
												Mode = mode
											}
										});
}
}

/// <summary>
/// Apply follows the same rule as SetOverlayOpacity: the value is clamped to 0..1, and a lamp with
/// no overlay is left as it is.
/// </summary>
private sealed class LampOverlayOpacityEdit
{
public double value;

internal Sellaren.Layout.LampElement Apply(Sellaren.Layout.LampElement source)
{
										Sellaren.Layout.LampOverlay overlay = source.Overlay;
										return (overlay == null) ? source : (source with {
											Overlay = overlay with
											{
												Opacity = Math.Clamp(value, 0.0, 1.0)
											}
										});
}
}

/// <summary>
/// Packs the two encoded pictures, the settings and the solid flag so that one Run call passes them
/// all to LitMaskPicture.Mask and returns the masked image bytes with their result.
/// </summary>
private sealed class LitMaskJob
{
public byte[] litBytes;

public byte[] unlitBytes;

public LitMaskSettings settings;

public bool fromSolid;

internal (byte[] Image, LitMaskResult Result) Run()
{
										return LitMaskPicture.Mask(litBytes, unlitBytes, settings, fromSolid);
}
}

/// <summary>
/// Refresh reads the decoded lit and unlit tuples, not the encoded bytes, so those fields must hold
/// DecodeBoth's output before any event handler fires.
/// </summary>
private sealed class LitMaskPreviewState
{
public byte[] litBytes;

public byte[] unlitBytes;

public Slider threshold;

public Slider feather;

public (byte[] Pixels, int Width, int Height) lit;

public (byte[] Pixels, int Width, int Height) unlit;

public CheckBox fromSolid;

public WriteableBitmap litBitmap;

public WriteableBitmap maskBitmap;

public TextBlock found;

internal ((byte[] Pixels, int Width, int Height) Lit, (byte[] Pixels, int Width, int Height) Unlit) DecodeBoth()
{
										return (LitMaskPicture.Decode(litBytes), LitMaskPicture.Decode(unlitBytes));
}

/// <summary>
/// Slider values are rounded to whole numbers with Math.Round's default to-even rule, e.g. 12.6
/// gives 13 and 12.5 gives 12.
/// </summary>
internal LitMaskSettings ReadSettings()
{
										return new LitMaskSettings
										{
											Threshold = (int)Math.Round(threshold.Value),
											Feather = (int)Math.Round(feather.Value)
										};
}

internal void Refresh()
{
										// Works from the cached pixels, so moving a slider never
										// decodes the pictures again. IsChecked is a nullable
										// bool, and the == true test counts an unset box as
										// unchecked.
										LitMaskPreview preview = LitMaskPicture.Preview(lit.Pixels, lit.Width, lit.Height, unlit.Pixels, unlit.Width, unlit.Height, ReadSettings(), fromSolid.IsChecked == true);
										// The preview's lit and mask images are drawn into the two
										// bitmaps already shown in the dialog.
										Sellaren.WinUI.LayoutDesigner.Fill(litBitmap, preview.Lit);
										Sellaren.WinUI.LayoutDesigner.Fill(maskBitmap, preview.Mask);
										// Cases are checked in order: empty first, then nearly
										// all, otherwise the share. P0 shows the fraction as a
										// whole percentage, e.g. a share of 0.42 reads as 42%.
										found.Text = (preview.Result.IsEmpty ? "Nothing changes this much between the two pictures: applied, the lamp would never show lit. Lower the threshold." : (preview.Result.IsNearlyAll ? $"Nearly all of the box ({preview.Result.LampShare:P0}) changes, so the mask hides little. Raise the threshold if the surround should stay unlit." : $"{preview.Result.LampShare:P0} of the box is lamp light."));
}

/// <summary>
/// This handler and the three after it all just call Refresh, so any slider move or checkbox toggle
/// redraws the preview at once.
/// </summary>
internal void OnThresholdChanged(object sender, RangeBaseValueChangedEventArgs e)
{
										Refresh();
}

internal void OnFeatherChanged(object sender, RangeBaseValueChangedEventArgs e)
{
										Refresh();
}

internal void OnFromSolidChecked(object sender, RoutedEventArgs e)
{
										Refresh();
}

internal void OnFromSolidUnchecked(object sender, RoutedEventArgs e)
{
										Refresh();
}

/// <summary>
/// The solid picture is derived from the lit picture alone; the unlit bytes play no part.
/// </summary>
internal byte[] MakeSolid()
{
										return LitMaskPicture.Solid(litBytes);
}
}

private sealed class SegmentDisplayEditor
{
public LayoutDesigner designer;

public EditorElement vm;

/// <summary>
/// Negative offsets are floored to 0, e.g. -3 is stored as 0.
/// </summary>
internal void SetDigitOffset(int v)
{
										designer.CommitIf<Sellaren.Layout.SegmentDisplayElement>(vm, (Sellaren.Layout.SegmentDisplayElement s) => s with
										{
											DigitOffset = Math.Max(0, v)
										});
}

internal void SetUseFont(bool v)
{
										designer.CommitIf<Sellaren.Layout.SegmentDisplayElement>(vm, delegate (Sellaren.Layout.SegmentDisplayElement s)
										{
											// Turning the font off clears both the size and the
											// family, so the element goes back to having neither
											// set.
											if (!v)
											{
												return s with { FontSize = null, FontFamily = null };
											}
											// Turning the font on keeps a positive size and
											// otherwise fills in 34, e.g. a null or 0 size becomes
											// 34.
											return s with { FontSize = ((s.FontSize.HasValue && s.FontSize.GetValueOrDefault() > 0.0) ? s.FontSize : new double?(34.0)) };
										});
										// Of the setters here, only this one asks the designer to
										// update the property panel after committing.
										designer.UpdatePropertyPanel();
}

internal void SetFontSize(double v)
{
										// The size never goes below 1, e.g. 0.5 is stored as 1.0.
										designer.CommitIf<Sellaren.Layout.SegmentDisplayElement>(vm, (Sellaren.Layout.SegmentDisplayElement s) => s with
										{
											FontSize = Math.Max(1.0, v)
										});
}

internal void SetFontFamily(string f)
{
										designer.CommitIf<Sellaren.Layout.SegmentDisplayElement>(vm, delegate (Sellaren.Layout.SegmentDisplayElement s)
										{
											// Choosing a family also guarantees a positive size,
											// using the same fallback of 34 as SetUseFont, so
											// setting a family turns the font on as well.
											return s with { FontFamily = f, FontSize = ((s.FontSize.HasValue && s.FontSize.GetValueOrDefault() > 0.0) ? s.FontSize : new double?(34.0)) };
										});
}

internal void SetCharacterSpacing(int v)
{
										// A spacing of 0 is stored as null, so zero means unset
										// rather than an explicit value.
										designer.CommitIf<Sellaren.Layout.SegmentDisplayElement>(vm, (Sellaren.Layout.SegmentDisplayElement s) => (s with {}) with
										{
											CharacterSpacing = ((v != 0) ? new int?(v) : null)
										});
}

internal void SetPlaceholder(string t)
{
										designer.CommitIf<Sellaren.Layout.SegmentDisplayElement>(vm, (Sellaren.Layout.SegmentDisplayElement s) => s with
										{
											Placeholder = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetBorderColour(string t)
{
										designer.CommitIf<Sellaren.Layout.SegmentDisplayElement>(vm, (Sellaren.Layout.SegmentDisplayElement s) => s with
										{
											BorderColour = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetCornerRadius(double? v)
{
										// A null radius stays null (unset); a negative one is
										// raised to 0, e.g. -4 becomes 0.
										designer.CommitIf<Sellaren.Layout.SegmentDisplayElement>(vm, (Sellaren.Layout.SegmentDisplayElement s) => (s with {}) with
										{
											CornerRadius = ((!v.HasValue) ? null : new double?(Math.Max(0.0, v.GetValueOrDefault())))
										});
}
}

/// <summary>
/// This edit class and the segment edit classes after it apply the same rules as the matching
/// SegmentDisplayEditor setters, with the argument kept in a field for Apply to use.
/// </summary>
private sealed class SegmentDigitOffsetEdit
{
public int v;

internal Sellaren.Layout.SegmentDisplayElement Apply(Sellaren.Layout.SegmentDisplayElement s)
{
										return s with
										{
											DigitOffset = Math.Max(0, v)
										};
}
}

private sealed class SegmentUseFontEdit
{
public bool v;

internal Sellaren.Layout.SegmentDisplayElement Apply(Sellaren.Layout.SegmentDisplayElement s)
{
											if (!v)
											{
												return s with { FontSize = null, FontFamily = null };
											}
											// Same fallback as SetUseFont: an existing positive
											// size is kept, and otherwise 34 is used.
											return s with { FontSize = ((s.FontSize.HasValue && s.FontSize.GetValueOrDefault() > 0.0) ? s.FontSize : new double?(34.0)) };
}
}

private sealed class SegmentFontSizeEdit
{
public double v;

internal Sellaren.Layout.SegmentDisplayElement Apply(Sellaren.Layout.SegmentDisplayElement s)
{
										return s with
										{
											FontSize = Math.Max(1.0, v)
										};
}
}

private sealed class SegmentFontFamilyEdit
{
public string f;

internal Sellaren.Layout.SegmentDisplayElement Apply(Sellaren.Layout.SegmentDisplayElement s)
{
											return s with { FontFamily = f, FontSize = ((s.FontSize.HasValue && s.FontSize.GetValueOrDefault() > 0.0) ? s.FontSize : new double?(34.0)) };
}
}

private sealed class SegmentCharacterSpacingEdit
{
public int v;

internal Sellaren.Layout.SegmentDisplayElement Apply(Sellaren.Layout.SegmentDisplayElement s)
{
										// Zero spacing becomes null, the same rule as
										// SetCharacterSpacing.
										return (s with {}) with
										{
											CharacterSpacing = ((v != 0) ? new int?(v) : null)
										};
}
}

private sealed class SegmentPlaceholderEdit
{
public string t;

internal Sellaren.Layout.SegmentDisplayElement Apply(Sellaren.Layout.SegmentDisplayElement s)
{
										return s with
										{
											Placeholder = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										};
}
}

private sealed class SegmentBorderColourEdit
{
public string t;

internal Sellaren.Layout.SegmentDisplayElement Apply(Sellaren.Layout.SegmentDisplayElement s)
{
										return s with
										{
											BorderColour = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										};
}
}

private sealed class SegmentCornerRadiusEdit
{
public double? v;

internal Sellaren.Layout.SegmentDisplayElement Apply(Sellaren.Layout.SegmentDisplayElement s)
{
										// A null radius stays null and a negative one becomes 0.
										return (s with {}) with
										{
											CornerRadius = ((!v.HasValue) ? null : new double?(Math.Max(0.0, v.GetValueOrDefault())))
										};
}
}

private sealed class ReelEditor
{
public LayoutDesigner designer;

public EditorElement vm;

internal void SetShowPayline(bool v)
{
										// A visible payline is stored as null and only a hidden
										// one as false, so showing the payline returns the
										// property to its unset state.
										designer.CommitIf<Sellaren.Layout.ReelElement>(vm, (Sellaren.Layout.ReelElement s) => (s with {}) with
										{
											ShowPayline = (v ? null : new bool?(false))
										});
}

internal void SetShowDiagnostics(bool v)
{
										// Stored as a plain bool, unlike ShowPayline, so both true
										// and false are written explicitly.
										designer.CommitIf<Sellaren.Layout.ReelElement>(vm, (Sellaren.Layout.ReelElement s) => s with
										{
											ShowDiagnostics = v
										});
}

internal void SetCornerRadius(double? v)
{
										// Same radius rule as the segment display: null stays
										// null, and negatives become 0.
										designer.CommitIf<Sellaren.Layout.ReelElement>(vm, (Sellaren.Layout.ReelElement s) => (s with {}) with
										{
											CornerRadius = ((!v.HasValue) ? null : new double?(Math.Max(0.0, v.GetValueOrDefault())))
										});
}

internal void SetFrameColour(string t)
{
										// Colour text goes through NullIfEmpty before it is
										// stored, here and in the two setters below.
										designer.CommitIf<Sellaren.Layout.ReelElement>(vm, (Sellaren.Layout.ReelElement s) => s with
										{
											FrameColour = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetWindowColour(string t)
{
										designer.CommitIf<Sellaren.Layout.ReelElement>(vm, (Sellaren.Layout.ReelElement s) => s with
										{
											WindowColour = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetPaylineColour(string t)
{
										designer.CommitIf<Sellaren.Layout.ReelElement>(vm, (Sellaren.Layout.ReelElement s) => s with
										{
											PaylineColour = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										});
}
}

/// <summary>
/// The reel edit classes from here on repeat the matching ReelEditor setters' rules, with the
/// argument kept in a field.
/// </summary>
private sealed class ReelShowPaylineEdit
{
public bool v;

internal Sellaren.Layout.ReelElement Apply(Sellaren.Layout.ReelElement s)
{
										// True stores null and false stores false, the same as
										// SetShowPayline.
										return (s with {}) with
										{
											ShowPayline = (v ? null : new bool?(false))
										};
}
}

private sealed class ReelShowDiagnosticsEdit
{
public bool v;

internal Sellaren.Layout.ReelElement Apply(Sellaren.Layout.ReelElement s)
{
										return s with
										{
											ShowDiagnostics = v
										};
}
}

private sealed class ReelCornerRadiusEdit
{
public double? v;

internal Sellaren.Layout.ReelElement Apply(Sellaren.Layout.ReelElement s)
{
										return (s with {}) with
										{
											CornerRadius = ((!v.HasValue) ? null : new double?(Math.Max(0.0, v.GetValueOrDefault())))
										};
}
}

private sealed class ReelFrameColourEdit
{
public string t;

internal Sellaren.Layout.ReelElement Apply(Sellaren.Layout.ReelElement s)
{
										return s with
										{
											FrameColour = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										};
}
}

private sealed class ReelWindowColourEdit
{
public string t;

internal Sellaren.Layout.ReelElement Apply(Sellaren.Layout.ReelElement s)
{
										return s with
										{
											WindowColour = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										};
}
}

private sealed class ReelPaylineColourEdit
{
public string t;

internal Sellaren.Layout.ReelElement Apply(Sellaren.Layout.ReelElement s)
{
										return s with
										{
											PaylineColour = Sellaren.WinUI.LayoutDesigner.NullIfEmpty(t)
										};
}
}

/// <summary>
/// Builds the flyout's list of named inputs for one board and marks the one the button element
/// already uses.
/// </summary>
private sealed class NamedInputPicker
{
public StackPanel list;

public LayoutDesigner designer;

public int board;

public TextBox search;

public EditorElement vm;

public Button anchor;

public Flyout flyout;

internal void Populate()
{
										// The list is cleared and rebuilt on every call, so each
										// search keystroke yields a fresh set of buttons.
										list.Children.Clear();
										string filter = search.Text;
										// The board's inputs map names to bools. They are turned
										// into a name-to-double map, with true as 1.0 and false as
										// 0.0, so NamedLampList.Select can filter them by the
										// search text.
										foreach (KeyValuePair<string, double> item in NamedLampList.Select(designer._host.BoardNamedInputs(board).ToDictionary<KeyValuePair<string, bool>, string, double>((KeyValuePair<string, bool> i) => i.Key, (KeyValuePair<string, bool> i) => i.Value ? 1.0 : 0.0), filter, false))
										{
											string name = item.Key;
											string text;
											// Each button gets its own choice object that
											// remembers the name, so the shared click handler
											// knows which input was picked.
											NamedInputChoice choice = new NamedInputChoice
											{
												picker = this,
												picked = name
											};
											Button button = new Button
											{
												Content = name,
												HorizontalAlignment = HorizontalAlignment.Stretch,
												HorizontalContentAlignment = HorizontalAlignment.Left
											};
											// Highlights the entry matching the element's current
											// Input, ignoring case. This only happens when the
											// source is a ButtonElement whose Input is set.
											if (vm.Source is ButtonElement be && (text = be.Input) != null && string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
											{
												button.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
											}
											button.Click += choice.OnClicked;
											list.Children.Add(button);
										}
}

internal void OnSearchChanged(object sender, TextChangedEventArgs e)
{
										Populate();
}

internal void OnClearClicked(object sender, RoutedEventArgs e)
{
										// Clearing stores a null Input, labels the anchor "(none)"
										// and closes the flyout, the same steps a pick takes.
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											Input = null
										});
										anchor.Content = "(none)";
										flyout.Hide();
}
}

private sealed class NamedInputChoice
{
public string picked;

public NamedInputPicker picker;

/// <summary>
/// Caches the Apply delegate after the first click so later clicks reuse it.
/// </summary>
public Func<ButtonElement, ButtonElement> edit;

internal void OnClicked(object sender, RoutedEventArgs e)
{
										// The ??= operator sets edit to Apply only when it is
										// null. The anchor label then shows the picked name and
										// the flyout closes.
										picker.designer.CommitIf(picker.vm, edit ??= Apply);
										picker.anchor.Content = picked;
										picker.flyout.Hide();
}

internal ButtonElement Apply(ButtonElement s)
{
										return s with
										{
											Input = picked
										};
}
}

private sealed class PhotoPinToggle
{
public LayoutDesigner designer;

public ToggleSwitch pin;

public EditorElement vm;

public TextBlock where;

public StackPanel whereRow;

internal void OnToggled(object sender, RoutedEventArgs e)
{
										// Returns early while the panel is suppressed, or when the
										// switch already agrees with whether an anchor exists, so
										// setting IsOn to the current state commits nothing.
										if (designer._suppressPropertyPanel || pin.IsOn == (vm.Source.PhotoAnchor != null))
										{
											return;
										}
										if (pin.IsOn)
										{
											// With no live photo frame for the element's board,
											// pinning stops here; no anchor is committed and the
											// status text is left as it was.
											if (!designer.TryGetLivePhotoFrame(vm.Source.BoardIndex, out var frame))
											{
												return;
											}
											// The anchor is computed from the element's current X,
											// Y, Width and Height against the frame, so the
											// element keeps its place when pinned.
											designer.CommitSource(vm, vm.Source with {
												PhotoAnchor = PhotoAnchorGeometry.AnchorFor(vm.X, vm.Y, vm.Width, vm.Height, ref frame)
											});
											designer.StatusText.Text = "Pinned to the photo - it now follows the background wherever it goes.";
										}
										else
										{
											// Unpinning only clears PhotoAnchor; the position is
											// left as it is.
											designer.CommitSource(vm, vm.Source with {
												PhotoAnchor = null
											});
											designer.StatusText.Text = "Unpinned. The element stays where it is and no longer follows the photo.";
										}
										// vm.Source is read again after the commit to fill the
										// location text and to show or hide its row.
										PhotoAnchor anchor = vm.Source.PhotoAnchor;
										where.Text = (anchor != null) ? LayoutDesigner.DescribeAnchor(anchor) : string.Empty;
										whereRow.Visibility = ((vm.Source.PhotoAnchor != null) ? Visibility.Visible : Visibility.Collapsed);
}
}

private sealed partial class ButtonAndLampEditor
{
public LayoutDesigner designer;

public EditorElement vm;

/// <summary>
/// Setters up to SetHaloOpacity target ButtonElement and those from SetLampCaption on target
/// LampElement. Text values go through NullIfEmpty before they are stored.
/// </summary>
internal void SetCaption(string t)
{
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											Caption = LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetSubCaption(string t)
{
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											SubCaption = LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetKey(KeyChord k)
{
										// The key chord is stored exactly as passed, with no
										// conversion.
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											Key = k
										});
}

internal void SetLitColour(string t)
{
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											LitColour = LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetDimColour(string t)
{
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											DimColour = LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetBloomRadius(double v)
{
										// The bloom radius is stored unclamped, unlike the halo
										// opacity below.
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											BloomRadius = v
										});
}

internal void SetGlowColour(string t)
{
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											GlowColour = LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetHaloOpacity(double v)
{
										// Halo opacity is clamped to 0..1, e.g. 1.5 becomes 1.0.
										designer.CommitIf<ButtonElement>(vm, (ButtonElement s) => s with
										{
											HaloOpacity = Math.Clamp(v, 0.0, 1.0)
										});
}

internal void SetLampCaption(string t)
{
										designer.CommitIf<LampElement>(vm, (LampElement s) => s with
										{
											Caption = LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetLampShape(LampShape v)
{
										// Shape, outline and bloom radius are copied onto the lamp
										// unchanged.
										designer.CommitIf<LampElement>(vm, (LampElement s) => s with
										{
											Shape = v
										});
}

internal void SetOnColour(string t)
{
										designer.CommitIf<LampElement>(vm, (LampElement s) => s with
										{
											OnColour = LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetOffColour(string t)
{
										designer.CommitIf<LampElement>(vm, (LampElement s) => s with
										{
											OffColour = LayoutDesigner.NullIfEmpty(t)
										});
}

internal void SetNoOutline(bool v)
{
										designer.CommitIf<LampElement>(vm, (LampElement s) => s with
										{
											NoOutline = v
										});
}

internal void SetLampBloomRadius(double v)
{
										designer.CommitIf<LampElement>(vm, (LampElement s) => s with
										{
											BloomRadius = v
										});
}
}
}
