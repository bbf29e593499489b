namespace Sellaren.Cabinet;

/// <summary>
/// A lamp's identity for the terminal's dashboard and grids: a slot
/// in the machine frame's address space, a name, or an LED number.
///
/// <para>
/// <see cref="Index"/> is -1 when the lamp is not known by slot.
/// </para>
/// </summary>
public readonly record struct LampRef(int Index, string? Name)
{
    /// <summary>
    /// An authored LED number, kept apart from port-bit slots.
    /// -1 for every lamp that is not named by LED.
    /// </summary>
    public int Led
    {
        // A default struct stores 0, so its Led reads -1 without any setup. LED 5 is stored as 6.
        get => _ledPlusOne - 1;
        init => _ledPlusOne = value + 1;
    }

    /// <summary>
    /// Index stays -1 and Name null, so an LED lamp never matches a slot or a name.
    /// </summary>
    public static LampRef ForLed(int number) => new(-1, null) { Led = number };

    public static LampRef None { get; } = new(-1, null);

    /// <summary>The stored LED number plus one, so zero is "no LED".</summary>
    readonly int _ledPlusOne;
}
