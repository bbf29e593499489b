/*
 * Maps MPU6 switch bits to cabinet buttons, and reads or writes the mux and bit that a layout
 * button can store under the mpu6 extension key.
 */
using System.Text.Json;
using Sellaren.Core.Buttons;

namespace Sellaren.Layout.Boards.Mpu6;

public static class Mpu6Switches
{
    public const string ExtensionKey = "mpu6";
    /// <summary>
    /// The array index is the switch bit: bit 0 is Slam and bit 14 is StartCollect.
    /// </summary>
    private static readonly CabinetButton[] Buttons = {
        CabinetButton.Slam, CabinetButton.Escalator, CabinetButton.Drawers,
        CabinetButton.Cannon, CabinetButton.Arm, CabinetButton.NudgeLeft,
        CabinetButton.Up, CabinetButton.Right, CabinetButton.NudgeRight,
        CabinetButton.Down, CabinetButton.Zero, CabinetButton.Hold2, CabinetButton.Hold1,
        CabinetButton.Hold3, CabinetButton.StartCollect };

    /// <summary>
    /// Bits outside 0 to 14 have no button, and BitFor returns -1 for a button that is not in the
    /// table.
    /// </summary>
    public static CabinetButton? ButtonFor(int bit) => bit is >= 0 and < 15 ? Buttons[bit] : null;
    public static int BitFor(CabinetButton button) => Array.IndexOf(Buttons, button);

    /// <summary>What the layout says about a switch, falling back to its button's bit
    /// when the layout says nothing.</summary>
    public static bool TryGetSwitch(ButtonElement button, out int mux, out int bit)
    {
        ArgumentNullException.ThrowIfNull(button);
        // A declared switchBit may be 15, which has no button. A missing or non-integer mux counts
        // as 0, and a negative mux returns false with the bit already set.
        if (button.ExtensionData is { } data &&
            data.TryGetValue(ExtensionKey, out var mpu) && mpu.ValueKind == JsonValueKind.Object &&
            mpu.TryGetProperty("switchBit", out var b) && b.TryGetInt32(out bit) &&
            bit is >= 0 and <= 15)
        {
            mux = mpu.TryGetProperty("mux", out var m) && m.TryGetInt32(out var declaredMux) ? declaredMux : 0;
            return mux >= 0;
        }
        // Without a usable declaration, the button's own bit on mux 0 is used, and the call fails
        // only for buttons missing from the table.
        mux = 0;
        bit = BitFor(button.Button);
        return bit >= 0;
    }

    public static Dictionary<string, JsonElement> Extension(int mux, int bit) => new(StringComparer.Ordinal)
    {
        [ExtensionKey] = JsonSerializer.SerializeToElement(new Dictionary<string, int>
        {
            ["mux"] = mux,
            ["switchBit"] = bit
        })
    };
}
