using System.Globalization;

namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>A meter driven by a triac, with the units it counts in and out.</summary>
public sealed record Mpu2TriacMeter(int Triac, int UnitsIn, int UnitsOut)
{
    /// <summary>
    /// Invariant culture keeps the numbers' digits the same whatever the machine's locale.
    /// </summary>
    public string Describe() =>
        string.Create(CultureInfo.InvariantCulture, $"triac {Triac} in {UnitsIn} out {UnitsOut}");
}
