using SixLabors.ImageSharp;
using Sellaren.Core.Buttons;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
///     One button the MPU-4 panel draws: the label on its face, the input bit the cabinet
///     reads it as, which machine button it's wired to, the keypad number shown on its face,
///     and whether it's <see cref="Latched" /> - a toggle such as a dip switch rather than a
///     button that only holds while pressed.
/// </summary>
public sealed record Mpu4PanelButton(string Id, string Caption, int Input, CabinetButton Button, int Key,
    bool Latched = false);
