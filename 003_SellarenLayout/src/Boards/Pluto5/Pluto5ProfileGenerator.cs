using System.Globalization;
using Sellaren.Core.Boards.Pluto5;

namespace Sellaren.Layout.Boards.Pluto5;

/// <summary>Generates a starting profile for a Pluto 5 set from its program ROM and .gam.</summary>
/// <remarks>The .gam gives the reel count, positions, DIP switches, SEC meters and percentage; the known-ROM table gives switch presets, reel opto types and the autoplay map; the profile's provenance says which.</remarks>
public static class Pluto5ProfileGenerator
{
  /// <summary>Generates the profile.</summary>
  /// <param name="programRom">The joined program ROM.</param>
  /// <param name="gam">The set's .gam; null none known: reels from <paramref name="unlistedReels"/>, switches low.</param>
  /// <param name="programRomFiles">How many ROM files the program splits into.</param>
  /// <param name="unlistedReels">The reel count when the .gam has no REEL lines (clamped to 1-6).</param>
  /// <returns>The profile.</returns>
  public static Pluto5Profile Generate(byte[] programRom, string? gam, int programRomFiles = 2, int unlistedReels = 4)
  {
    ArgumentNullException.ThrowIfNull(programRom);

    var lines = new List<string>();
    var reels = 0;
    var dip = 0;
    var dip2 = 0;
    int? setPercent = null;
    var positions = new SortedDictionary<int, int>();
    var sec = new SortedDictionary<int, Pluto5SecMeterProfile>();

    if (gam is not null)
    {
      // Trim strips a trailing '\r', so CRLF files parse the same way. Lines with fewer than two
      // fields are skipped.
      foreach (var raw in gam.Split('\n'))
      {
        var line = raw.Trim();
        var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 2)
        {
          continue;
        }

        // A break falls through to the SEC check below, and a continue skips it.
        switch (fields[0])
        {
          case "REEL":
            if (!int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var reel))
            {
              break;
            }

            // The reel count is the highest REEL number seen, not the number of lines: REEL 1 and
            // REEL 4 give four reels. Positions are kept only for reels 1 to 6, stored zero-based,
            // and a later line for the same reel wins.
            reels = Math.Max(reels, reel);
            if (fields.Length >= 3 && reel >= 1 && reel <= 6 &&
                int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pos))
            {
              positions[reel - 1] = pos;
            }

            continue;

          case "DIP" when fields.Length >= 3 && fields[1] == "1":
            dip = ParseDip(fields[2]);
            continue;

          case "DIP" when fields.Length >= 3 && fields[1] == "2":
            dip2 = ParseDip(fields[2]);
            continue;

          case "SetPercent" when
            int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent):
            setPercent = percent;
            continue;
        }

        // "SEC3" gives index 3. A repeated index keeps the last line.
        if (fields[0].StartsWith("SEC", StringComparison.Ordinal) &&
            int.TryParse(fields[0].AsSpan(3), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sin) &&
            ParseSec(line) is { } meter)
        {
          sec[sin] = meter;
        }
      }
    }

    // A REEL 0 line alone also leaves the count at zero and ends up here.
    if (reels == 0)
    {
      reels = Math.Clamp(unlistedReels, 1, 6);
      lines.Add(reels is not 4
        ? string.Create(CultureInfo.InvariantCulture, $"no REEL lines in the .gam: {reels} reels fitted")
        : "no REEL lines in the .gam: four reels fitted");
    }
    else
    {
      reels = Math.Min(reels, 6);
      lines.Add(string.Create(CultureInfo.InvariantCulture,
        $"{reels} reels from the .gam's REEL lines, their saved positions from the same lines"));
    }

    // Positions: the .gam's per-reel lines, zero for a reel without one
    var positionList = positions.Count > 0
      ? Enumerable.Range(0, reels).Select(i => positions.GetValueOrDefault(i)).ToArray()
      : null;
    // Added whenever a .gam is given, even one without DIP lines, which then leave both DIPs at
    // zero.
    if (gam is not null)
    {
      lines.Add("DIP switches from the .gam's DIP 1 and DIP 2 (MFME encoding, switch 1 first)");
    }

    List<Pluto5SecMeterProfile>? meters = null;
    if (sec.Count > 0)
    {
      meters = [];
      // The list runs from index 1 to the highest index, with gaps filled blank: SEC1 and SEC3
      // give three entries, the second with an empty label and 0.
      for (var i = 1; i <= sec.Keys.Max(); i++)
      {
        meters.Add(sec.TryGetValue(i, out var m) ? m : new Pluto5SecMeterProfile(string.Empty, 0));
      }

      lines.Add(string.Create(CultureInfo.InvariantCulture,
        $"SEC meter fitted: the .gam lists {sec.Count} SEC meters"));
    }

    // The digest is of the joined image, so ToConfiguration must later be given those same joined
    // bytes.
    var sha1 = Pluto5Profile.Sha1(programRom);
    var known = Pluto5KnownRamMaps.Find(sha1);
    if (known is null)
    {
      lines.Add("ROM not in the known table: no switch presets, type 0 optos, no autoplay map");
    }
    else
    {
      lines.Add($"switch presets and reel opto types from the known-ROM table ({known.Name}; pluto5.md)");
      lines.Add(known.Autoplay is null ? "no autoplay map known for this ROM" : $"autoplay map: {known.Name}");
    }

    // Opto types are cut to the reel count, and reel i gets type i, not inverted.
    return new Pluto5Profile
    {
      ProgramRomSha1 = sha1,
      ProgramRomFiles = Math.Max(1, programRomFiles),
      Reels = reels,
      ReelPositions = positionList,
      ReelOptos = known?.OptoTypes is { } types ? [.. types.Take(reels).Select((t, i) => Pluto5ReelOptoProfile.OfType(i, t, false))] : null,
      Dip1 = dip,
      Dip2 = dip2,
      Switches = known?.Switches,
      SecMeter = meters is not null,
      SecMeters = meters,
      StartInput = known?.Autoplay?.Start ?? -1,
      Autoplay = known?.Autoplay,
      SetPercent = setPercent,
      Provenance = string.Join("; ", lines),
    };
  }

  /// <summary>The joined program ROM from a set's ROM files: the first, and the second if there is one.</summary>
  /// <param name="files">The image's files.</param>
  /// <returns>The joined image.</returns>
  public static byte[] ProgramImage(IReadOnlyList<byte[]> files)
  {
    ArgumentNullException.ThrowIfNull(files);
    // Only the first two files are used, and any further ones are ignored.
    return files.Count == 0
      ? throw new ArgumentException("A Pluto 5 set needs at least one ROM.", nameof(files))
      : Pluto5Rom.BuildImage(files[0], files.Count > 1 ? files[1] : null);
  }

  private static int ParseDip(string bits)
  {
    // Switch one up at bit 0, in the .gam's order.
    var value = 0;
    // Characters past the eighth are ignored, and anything but '1' counts as off: "10000001" gives
    // 129.
    for (var i = 0; i < bits.Length && i < 8; i++)
    {
      if (bits[i] == '1')
      {
        value |= 1 << i;
      }
    }

    return value;
  }

  private static Pluto5SecMeterProfile? ParseSec(string line)
  {
    // The label lies between the first two double quotes, and everything after the second quote
    // must be one integer. For example, SEC2 "Cash In" 1500 gives ("Cash In", 1500). A missing
    // quote or a non-numeric tail returns null, and the line is skipped.
    var q1 = line.IndexOf('"', StringComparison.Ordinal);
    var q2 = q1 < 0 ? -1 : line.IndexOf('"', q1 + 1);
    return q2 < 0 ||
        !long.TryParse(line[(q2 + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
      ? null
      : new Pluto5SecMeterProfile(line[(q1 + 1)..q2], value);
  }
}
