using System.Globalization;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4Video;

/// <summary>
/// Derives an MPU4 Video profile from the MPU4 firmware, the video card's program, its
/// characteriser and the .gam: both programs by hash, the keys, DIPs and sound the .gam names, and
/// the characteriser's table where the set ships one. Provenance lists where each came from.
/// </summary>
public static class Mpu4VideoProfileGenerator
{
    /// <param name="firmware">the MPU4 firmware</param>
    /// <param name="video">the video card's program, its VIDROM files joined</param>
    /// <param name="characteriser">the set's .chr, the characteriser's table, or null</param>
    /// <param name="gamText">the set's .gam, or a synthesised one for a bare image</param>
    public static Mpu4VideoProfile Generate(byte[] firmware, byte[] video, byte[]? characteriser, string? gamText)
    {
        ArgumentNullException.ThrowIfNull(firmware);
        ArgumentNullException.ThrowIfNull(video);
        var notes = new List<string>();
        var gam = gamText is null ? null : GamFile.Parse(gamText);
        var stake = Math.Max(0, Mpu5ProfileGenerator.Key(gam, "Stake", 0));
        var jackpot = Math.Max(0, Mpu5ProfileGenerator.Key(gam, "Jackpot", 0));
        var percentage = Math.Max(0, Mpu5ProfileGenerator.Key(gam, "Percentage", 0));
        var dip2 = Mpu5ProfileGenerator.Dip(gam, "2");
        if (gam is not null)
            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"stake {stake}, jackpot {jackpot}, percentage {percentage} and DIPs from the .gam"));
        notes.Add(characteriser is { Length: > 0 } ? "characteriser table from the set's .chr" : "no characteriser");
        var sampled = gam?.Sounds.Count > 0;
        if (sampled) notes.Add("sampled sound: the .gam names a sound ROM");
        notes.Add(string.Create(CultureInfo.InvariantCulture, $"firmware {firmware.Length} bytes, video program {video.Length} bytes"));
        var videoSha1 = Mpu4VideoProfile.Sha1(video);

        return new Mpu4VideoProfile
        {
            ProgramRomSha1 = Mpu4VideoProfile.Sha1(firmware),
            VideoRomSha1 = videoSha1,
            FirmwareBytes = firmware.Length,
            Characteriser = characteriser is { Length: > 0 } ? Mpu4VideoProfile.TableCharacteriser : null,
            CharacteriserTable = characteriser is { Length: > 0 } ? Mpu4Profile.ToHex(characteriser) : null,
            SampledSound = sampled,
            Trackball = Mpu4VideoKnownCabinets.HasTrackball(videoSha1, out _),
            StakeKey = stake,
            JackpotKey = jackpot,
            PercentageKey = percentage,
            Dip1 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(gam, "1")),
            // Without a DIP 2 line the board's own default stands.
            Dip2 = dip2 is null ? 0x80 : Mpu5ProfileGenerator.ParseDip(dip2),
            DataLogger = Mpu5ProfileGenerator.Key(gam, "Protocol", 0) == 1,
            SetPercent = int.TryParse(gam?.Value("SetPercent"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent) ? percent : null,
            Provenance = string.Join("; ", notes),
        };
    }
}
