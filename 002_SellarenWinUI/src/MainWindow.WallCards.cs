/*
 * Builds the library wall's tiles and keeps the detail pane in step with the selected tile.
 * BuildWallCard layers a thumbnail, a caption and two badge rows in one Grid, and wires tap to
 * SelectWallCard and double tap to opening the card's default entry. Selection lives in
 * _selectedCardKey and _selectedCardElement; tiles built while their key is selected get the gold
 * border themselves. RefreshLibraryDetail finds the selected key again in _wallCards after an
 * edit. Machine art is read through the _wallMachines cache, and tiles without art get a colour
 * hashed from the title.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Sellaren.Layout.Gallery;
using Sellaren.Layout.Library;

namespace Sellaren.WinUI;

/// <summary>The single emulator window.</summary>
public sealed partial class MainWindow : ILayoutDesignerHost
{
    /// <summary>One tile of the library wall.</summary>
    private FrameworkElement BuildWallCard(LibraryCard card)
    {
        // The default entry decides whether machine art is read, and it is what a double tap
        // opens.
        LibraryEntry entry = card.Default;
        // Selected styling here matches SelectWallCard, so a rebuilt wall keeps the highlight;
        // cards that cannot open are dimmed to 0.55.
        Grid root = new() {
            Width = GalleryTileWidth,
            Height = GalleryTileHeight,
            CornerRadius = new(10),
            Background = new SolidColorBrush(Hex(0x0B, 0x0D, 0x12)),
            BorderBrush = new SolidColorBrush(string.Equals(card.Key, _selectedCardKey, StringComparison.Ordinal) ? GalleryGold : Hex(0x2C, 0x31, 0x3D)),
            BorderThickness = new(string.Equals(card.Key, _selectedCardKey, StringComparison.Ordinal) ? 2 : 1),
            Opacity = card.Opens ? 1.0 : 0.55,
        };

        // A machine.xic's own panels, or a drawn tile when there is none to read.
        GalleryMachine? machine = entry.Kind == LibraryEntryKind.Machine && !entry.InCloud
            ? WallMachine(entry.Path) : null;
        // Grid children stack in add order, so the thumbnail lies under the caption and both badge
        // rows.
        root.Children.Add(machine is not null ? BuildThumbnail(machine) : BuildClassicThumbnail(TitleAccent(card.Title)));

        // One caption whatever the kind.
        root.Children.Add(BuildWallCaption(card));

        // Badges run left to right in the order added below: tech label, DX or drawn skin, Club,
        // linked unit, play status.
        StackPanel stackHost = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new(8, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // Only the first tech label is shown on the tile; the tooltip lists them all.
        if (!card.Opens && card.TechLabels.Count > 0)
        {
            stackHost.Children.Add(Badge(card.TechLabels[0], Hex(0x3A, 0x3D, 0x45), Hex(0xEE, 0xEE, 0xEE)));
        }

        // The else-if means a DX card never also shows the drawn-skin badge, even when no machine
        // art was read.
        if (card.IsDx)
        {
            // Gold on near-black.
            stackHost.Children.Add(Badge("DX", GalleryGold, Hex(0x1A, 0x12, 0x06)));
        }
        else if (card.IsClassic || machine is null)
        {
            // A drawn skin, or a machine with no readable art, shows the drawn tile.
            stackHost.Children.Add(Badge(DrawnSkinName, Hex(0x08, 0x09, 0x0C), Hex(0xDF, 0xE4, 0xEE)));
        }

        if (card.IsClub)
        {
            // A pride-of-place Club machine.
            stackHost.Children.Add(Badge("Club", Hex(0x14, 0x28, 0x46), Hex(0xEA, 0xF3, 0xFF)));
        }

        // Linked units are marked, not hidden.
        if (card.Linked == LinkedUnit.CabinetTop)
        {
            stackHost.Children.Add(Badge("Top box", Hex(0x3C, 0x24, 0x5A), Hex(0xF2, 0xE8, 0xFF)));
        }
        else if (card.Linked == LinkedUnit.Player)
        {
            stackHost.Children.Add(Badge("Player", Hex(0x3C, 0x24, 0x5A), Hex(0xF2, 0xE8, 0xFF)));
        }

        if (card.Opens && card.PlayStatus != LibraryPlayStatus.Works)
        {
            // BootError shows "Boots only", Playable shows "Plays", and every other status except
            // Works shows "Not working".
            stackHost.Children.Add(card.PlayStatus switch
            {
                LibraryPlayStatus.BootError => Badge("Boots only", Hex(0x6A, 0x4C, 0x08), Hex(0xFF, 0xF4, 0xDC)),
                LibraryPlayStatus.Playable => Badge("Plays", Hex(0x1C, 0x5A, 0x2C), Hex(0xE6, 0xFF, 0xEA)),
                _ => Badge("Not working", Hex(0x6A, 0x1E, 0x1E), Hex(0xFF, 0xE8, 0xE8)),
            });
        }

        root.Children.Add(stackHost);

        // Cloud and favourite marks, top right.
        StackPanel topRight = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new(0, 8, 8, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        if (card.InCloud)
        {
            topRight.Children.Add(GlyphBadge(0xE753, "Its files are in the cloud"));
        }

        if (card.IsFavourite)
        {
            topRight.Children.Add(GlyphBadge(0xE735, "Favourite"));
        }

        root.Children.Add(topRight);

        // The root Grid is passed along so the selection can restyle this exact tile later.
        root.Tapped += (_, _) => SelectWallCard(card, root);
        // Opens card.Default, the same entry whose art the thumbnail shows.
        root.DoubleTapped += (_, _) => OpenLibraryLayoutAsync(card.Default, card);

        // A card speaks its description in a tooltip.
        ToolTipService.SetToolTip(root, card.Opens
            ? $"{card.Title} ({LibraryPlayability.Label(card.PlayStatus)})"
            : $"{card.Title} (no board for {string.Join(", ", card.TechLabels)} in SELLAREN yet)");
        return root;
    }

    /// <summary>The name over the machine. The gradient stop colours share one RGB:
    /// fading to #00000000 would pass through a grey band in WinUI.</summary>
    private static FrameworkElement BuildWallCaption(LibraryCard card)
    {
        // The gradient runs top to bottom, transparent to nearly opaque by 55% of the height; the
        // 24 top padding leaves room for that fade above the title.
        Border host = new() {
            VerticalAlignment = VerticalAlignment.Bottom,
            Padding = new(10, 24, 10, 10),
            Background = new LinearGradientBrush {
                StartPoint = new(0, 0),
                EndPoint = new(0, 1),
                GradientStops = {
                    new GradientStop { Color = Color.FromArgb(0x00, 0x05, 0x06, 0x09), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(0xF2, 0x05, 0x06, 0x09), Offset = 0.55 },
                },
            },
        };
        StackPanel column = new() { Spacing = 5 };
        column.Children.Add(new TextBlock {
            Text = card.Title,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.WrapWholeWords,
            MaxLines = 2,
        });

        // "8 versions, 2 layouts" — the library's own grouping.
        string versions = VersionsChip(card);
        // A null maker becomes empty, so the detail line is skipped when the maker and the
        // versions chip are both empty.
        string detail = card.Fields.Maker ?? string.Empty;
        if (detail.Length > 0 || versions.Length > 0)
        {
            // Maker "X" with chip "8 versions, 2 layouts" gives "X; 8 versions, 2 layouts"; if
            // either is empty the other shows alone.
            column.Children.Add(new TextBlock {
                Text = detail.Length > 0 && versions.Length > 0 ? $"{detail}; {versions}" : detail + versions,
                FontSize = 11,
                Foreground = new SolidColorBrush(Hex(0xC8, 0xCD, 0xD8)),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        // At most three tags are shown, each with a leading #, separated by two spaces.
        if (card.Tags.Count > 0)
        {
            column.Children.Add(new TextBlock {
                Text = string.Join("  ", card.Tags.Take(3).Select(t => $"#{t}")),
                FontSize = 11,
                Foreground = new SolidColorBrush(GalleryGold),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            });
        }

        // The stake and the jackpot.
        Grid bottom = new();
        // The star column takes the stake on the left; the auto column keeps the jackpot at its
        // natural width on the right.
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A card with no stake gets an empty text so the row keeps its layout.
        TextBlock stakeText = new() {
            Text = card.StakePence is { } stake ? StakeText(stake) : string.Empty,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        TextBlock jackpot = new() {
            Text = card.JackpotLabel ?? string.Empty,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(GalleryGold),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Grid.SetColumn(jackpot, 1);
        bottom.Children.Add(stakeText);
        bottom.Children.Add(jackpot);
        column.Children.Add(bottom);

        host.Child = column;
        return host;
    }

    /// <summary>
    /// Returns empty unless the card has more than one version or more than one layout.
    /// </summary>
    private static string VersionsChip(LibraryCard card)
    {
        int versions = card.Versions.Count;
        int layouts = card.Layouts.Count;
        if (versions <= 1 && layouts <= 1)
        {
            return string.Empty;
        }

        // 3 versions and 1 layout give "3 versions, 1 layout"; N0 adds group separators from the
        // current culture.
        return $"{versions:N0} {(versions == 1 ? "version" : "versions")}, {layouts:N0} {(layouts == 1 ? "layout" : "layouts")}";
    }

    /// <summary>One read per machine.xic for the whole wall.</summary>
    private GalleryMachine? WallMachine(string path)
    {
        // A null result is stored too, so a path whose read failed is not read again for this
        // wall.
        if (!_wallMachines.TryGetValue(path, out GalleryMachine? found))
        {
            found = GalleryCatalogue.TryRead(path);
            _wallMachines[path] = found;
        }

        return found;
    }

    /// <summary>A corner chip that carries its own words in a tooltip.</summary>
    private static Border GlyphBadge(int glyph, string tip)
    {
        // A 999 corner radius rounds the chip into a pill at any size; the glyph code goes through
        // BoardSettingsCards.Glyph before use.
        Border result = new() {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x08, 0x09, 0x0C)),
            CornerRadius = new(999),
            Padding = new(5, 3, 5, 3),
            Child = new FontIcon { Glyph = BoardSettingsCards.Glyph(glyph), FontSize = 12, Foreground = new SolidColorBrush(GalleryGold) },
        };
        ToolTipService.SetToolTip(result, tip);
        return result;
    }

    /// <summary>A title's own colour for its tile.</summary>
    private static string TitleAccent(string title)
    {
        // The initial zeros are overwritten by the FromHsl result.
        byte r = 0, g = 0, b = 0;

        // The FNV-1a hash, for a stable hue rather than a random one.
        uint hash = 2166136261;
        // Lower-casing first gives titles that differ only in case the same colour.
        foreach (char c in title.ToLowerInvariant())
        {
            hash = (hash ^ c) * 16777619u;
        }

        (r, g, b) = FromHsl(hash % 360, 0.45, 0.32);
        // Hue is hash % 360, so 0..359; saturation 0.45 and lightness 0.32 keep every accent dark.
        // The string returned is "#RRGGBB".
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>HSL to 8-bit RGB.</summary>
    private static (byte R, byte G, byte B) FromHsl(double hue, double saturation, double lightness)
    {
        // Chroma c, the second component x and the offset m are the usual HSL steps. With hue 0, s
        // 0.45, l 0.32: c = 0.64 × 0.45 = 0.288, x = 0, m = 0.176.
        double c = (1 - Math.Abs((2 * lightness) - 1)) * saturation;
        double x = c * (1 - Math.Abs(((hue / 60) % 2) - 1));
        double m = lightness - (c / 2);
        (double r, double g, double b) = hue switch
        {
            < 60 => (c, x, 0d),
            < 120 => (x, c, 0d),
            < 180 => (0d, c, x),
            < 240 => (0d, x, c),
            < 300 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        // Continuing the example: r = 0.464 × 255 → 118, g = b = 0.176 × 255 → 45, which
        // TitleAccent formats as "#762D2D".
        return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    /// <summary>
    /// Whole pounds show in pounds and anything else in pence: 200 gives "£2", 250 gives "250p", 50
    /// gives "50p".
    /// </summary>
    private static string StakeText(int pence)
        => pence >= 100 && pence % 100 == 0
            ? $"\u00A3{pence / 100}"
            : FormattableString.Invariant($"{pence}p");


    /// <summary>A card's details in the pane beside the list.</summary>
    private void SelectWallCard(LibraryCard card, Grid element)
    {
        // The previous tile is reset to the unselected styling from BuildWallCard; when the same
        // tile is tapped it is reset and then re-highlighted below.
        if (_selectedCardElement is not null)
        {
            _selectedCardElement.BorderBrush = new SolidColorBrush(Hex(0x2C, 0x31, 0x3D));
            _selectedCardElement.BorderThickness = new(1);
        }

        // A new card, the edit box starts closed.
        if (!string.Equals(_selectedCardKey, card.Key, StringComparison.Ordinal))
        {
            // Tapping the card that is already selected keeps its edit state.
            _libraryEditing = null;
        }

        _selectedCardKey = card.Key;
        _selectedCardElement = element;
        element.BorderBrush = new SolidColorBrush(GalleryGold);
        element.BorderThickness = new(2);
        ShowLibraryDetail(card);
    }

    /// <summary>Rebuild the detail pane after a panel edit.</summary>
    private void RefreshLibraryDetail()
    {
        // Dropping the element reference means a later tap will not restyle a tile from before the
        // refresh.
        _selectedCardElement = null;

        // The same card still selected gets rebuilt from the current wall.
        LibraryCard? card = _selectedCardKey is null
            ? null : _wallCards?.FirstOrDefault(c => c.Key == _selectedCardKey);

        // When nothing is selected, or the key is no longer on the wall, the selection is cleared
        // and the pane shows the prompt instead.
        if (card is null)
        {
            _selectedCardKey = null;
            LibraryDetail.Children.Clear();
            LibraryDetail.Children.Add(Caption("Select a machine to see the layouts behind it."));
            return;
        }

        ShowLibraryDetail(card);
    }

}
