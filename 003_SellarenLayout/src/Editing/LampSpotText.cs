using System.Globalization;

namespace Sellaren.Layout.Editing;

/// <summary>
/// The text form of a picture lamp's light area: <c>X, Y, Radius, Feather</c>, with
/// the centre and radius in normalised picture units (0–1) and the soft edge as a
/// 0–1 fraction of the radius.
///
/// It lives here — not in the dialogs that edit it — so the "cannot parse" and
/// "you had to clamp that" paths can be tested without navigating a form.
/// </summary>
public static class LampSpotText
{
    /// <summary>The text a <c>.ufmz</c> stores for a spot, or an empty string for none.</summary>
    public static string Format(LampSpot? spot) => spot is null
        ? string.Empty
        : string.Create(
            CultureInfo.InvariantCulture,
            $"{spot.X:0.###}, {spot.Y:0.###}, {spot.Radius:0.###}, {spot.Feather:0.###}");

    /// <summary>
    /// Reads the text back as a spot, and says whether the spot had to change the
    /// values to hold them.
    ///
    /// An empty, or whitespace-only, string is the "no spot" answer. A value that is
    /// not a number — or is not finite, such as "1e999" — is not understood, and the
    /// caller should keep what it had. Values left out are taken from
    /// <paramref name="current"/>, or from the starter spot.
    /// </summary>
    /// <param name="current">The spot the text is being edited over, where one exists.</param>
    /// <param name="clamped">True when the value had to be nudged to be valid.</param>
    public static bool TryParse(string? text, LampSpot? current, out LampSpot? spot, out bool clamped)
    {
        // The out spot starts as current, so every false return hands the caller back the spot it
        // already had.
        spot = current;
        clamped = false;

        if (string.IsNullOrWhiteSpace(text))
        {
            spot = null;
            return true;
        }

        // Commas, spaces and semicolons all separate, and runs of them collapse, so "0.3,0.7" and
        // "0.3; 0.7" read the same. Fewer than four numbers is allowed.
        string[] parts = text.Split(
            [',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Extra numbers are refused rather than dropped.
        if (parts.Length > 4)
        {
            return false;
        }

        // Missing trailing values come from here: "0.3, 0.7" keeps the basis radius and feather.
        LampSpot basis = current ?? LampPictureLines.StarterSpot;
        double[] values =
        [
            basis.X, basis.Y, basis.Radius, basis.Feather
        ];
        for (int i = 0; i < parts.Length; i++)
        {
            // Invariant culture with Float accepts "2.5e-1". It gives no thousands separators. The
            // finite check turns away "NaN" and overflow to infinity.
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                || !double.IsFinite(value))
            {
                return false;
            }

            values[i] = value;
        }

        var result = new LampSpot { X = values[0], Y = values[1], Radius = values[2], Feather = values[3] };
        // Comparing what LampSpot kept with what was read catches any adjustment its setters make.
        clamped = result.X != values[0] || result.Y != values[1]
                  || result.Radius != values[2] || result.Feather != values[3];
        spot = result;
        return true;
    }
}
