using Sellaren.Core.Chips;
using Sellaren.Core.Chips.CcTalk;

namespace Sellaren.Cabinet.Boards.Scorpion5;

/// <summary>The board's two persistent stores: the inner battery, and the 512-byte EEPROM inside the
/// X1227 clock chip. The battery's file stays what the inner battery writes, with the clock's 512 bytes
/// alongside as a <c>.eep</c> companion.</summary>
public sealed class Scorpion5EepromBattery : ICabinetBattery
{
    private readonly ICabinetBattery _inner;
    private readonly X1227 _clock;

    /// <summary>Wraps the inner battery and adds the clock's EEPROM as a companion file.</summary>
    public Scorpion5EepromBattery(ICabinetBattery inner, X1227 clock)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>The companion a battery image gets: the same path, a different extension.</summary>
    public static string PathBeside(string batteryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(batteryPath);
        // "game.nv" becomes "game.eep"; a path without an extension gets ".eep" appended.
        return Path.ChangeExtension(batteryPath, ".eep");
    }

    public byte[] Capture() => _inner.Capture();

    public string Restore(ReadOnlySpan<byte> image) => _inner.Restore(image);

    public void ClearAndReset() => _inner.ClearAndReset();

    public byte[]? SetImage => _inner.SetImage;

    public IReadOnlyList<CcTalkDevice> CcTalkDevices => _inner.CcTalkDevices;

    public bool MayWrite(string path, out string refusal) => _inner.MayWrite(path, out refusal);

    /// <summary>The file's plugged in: the clock's 512 bytes come from the companion if one's there, the
    /// rest of the store is the inner battery's business.</summary>
    public void LoadCompanions(string batteryPath)
    {
        // The inner store loads first, and a failure below never undoes it.
        _inner.LoadCompanions(batteryPath);

        // Only I/O and access errors are swallowed; anything else propagates.
        try
        {
            var companionPath = PathBeside(batteryPath);
            // A companion is read only when the battery file itself exists, so a stray .eep
            // without one is ignored.
            if (File.Exists(batteryPath) && File.Exists(companionPath))
            {
                var companion = File.ReadAllBytes(companionPath);
                // A companion of any other length is ignored and the EEPROM keeps its contents.
                if (companion is { Length: 512 })
                    companion.CopyTo(_clock.Eeprom);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Unreadable ⇒ the EEPROM stays as it is.
        }
    }

    /// <summary>
    /// The clone keeps the snapshot fixed while the clock goes on writing its EEPROM.
    /// </summary>
    public object? CaptureCompanions() => (_inner.CaptureCompanions(), (byte[])_clock.Eeprom.Clone());

    public void WriteCompanions(string batteryPath, object? captured)
    {
        // Anything but this tuple writes nothing, including the inner battery's companions.
        if (captured is not ValueTuple<object?, byte[]>(var inner, var clock))
            return;

        _inner.WriteCompanions(batteryPath, inner);
        var password = PathBeside(batteryPath);
        // Writing to .tmp and then moving it over the target means an interrupted write leaves the
        // old companion in place, not a partial one.
        var tmp = password + ".tmp";
        File.WriteAllBytes(tmp, clock);
        File.Move(tmp, password, overwrite: true);
    }
}
