using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>What a line's sprite is shown as — and the configuration it was built from, so that a drag of
/// its hotspot can redraw it (see <see cref="LinePreview"/>).</summary>
internal sealed record LineSpriteSource(
    Image Sprite,
    LampFilament Filament,
    byte[] Picture,
    byte[]? Mask,
    IReadOnlyList<LampCell> Cells,
    bool Round);
