using System;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

// A controller line a lamp is wired to, and the bit within it. A binding may instead address a
// lamp by name or drive an LED output directly.
public sealed record LampBinding
{
    public LampBinding(int Port, int Bit = 0)
    {
        // The uint cast makes negative bits fail too, so −1 is compared as 4294967295.
        if ((uint)Bit > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(Bit), Bit, "Bit index must be in the range 0-7.");
        }

        this.Port = Port;
        this.Bit = Bit;
    }

    public int Port { get; init; }

    // The single-bit mask for Bit within Port.
    public byte Mask => (byte)(1 << Bit);

    // 0-7 within Port.
    public int Bit { get; init; }

    // When non-null, the lamp is addressed by this name rather than by Port/Bit.
    public string? Name { get; init; }

    /// <summary>
    /// Derived from Name, so it is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsNamed => Name != null;

    // The LED output number this binding drives directly, or null when it drives by
    // port/bit (or by name).
    public int? Led { get; init; }

    /// <summary>
    /// Derived from Led, so it is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsLed => Led != null;

    public static LampBinding Named(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Port and Bit are left at 0; Name decides how the lamp is addressed.
        return new LampBinding(0, 0) { Name = name };
    }

    public static LampBinding ForLed(int number)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(number);
        // LED 0 is allowed; only negative numbers throw. Name stays null.
        return new LampBinding(0, 0) { Led = number };
    }
}
