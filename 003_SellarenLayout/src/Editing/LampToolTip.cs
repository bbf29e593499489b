namespace Sellaren.Layout.Editing;

/// <summary>
/// The tip shown for a lamp: the caption the lamp was given when one was given,
/// and otherwise a description of what it is wired to.
/// </summary>
public static class LampToolTip
{
    /// <summary>The tip for <paramref name="lamp"/>.</summary>
    public static string For(LampElement lamp)
    {
        ArgumentNullException.ThrowIfNull(lamp);

        string? name = lamp.Caption;
        // A chaser is described by its place in the chase, such as "chaser bulb 2 of 8", instead
        // of by its wiring.
        string description = lamp.Chaser is LampChaser chaser
            ? $"chaser bulb {chaser.Step} of {chaser.Steps}"
            : Describe(lamp.Lamp);

        // A null or empty caption leaves the bare description; a caption "Hold" gives "Hold lamp
        // (LED 12)".
        return string.IsNullOrEmpty(name) ? description : name + " lamp (" + description + ")";
    }

    /// <summary>
    /// The LED number, or failing that the lamp's name, or failing that the address
    /// it is wired to.
    /// </summary>
    private static string Describe(LampBinding binding)
        => binding.Led is int led
            ? $"LED {led}"
            : string.IsNullOrEmpty(binding.Name) ? $"0x{binding.Port:X2}.{binding.Bit}" : binding.Name;
}
