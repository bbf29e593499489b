using System;
using System.Linq;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Cabinet.Boards.Mpu4;

/// <summary>
/// The MPU4's memory: the board's 2 KiB of static RAM (<see cref="Mpu4Board.Ram"/>), captured as raw bytes into
/// the 2,048-byte battery file and written back as raw bytes on the next start. The save also writes the meter
/// bank alongside, at <see cref="Mpu4CabinetMeters.FilePath"/> of the battery file.
/// </summary>
public sealed class Mpu4Battery : ICabinetBattery
{
    /// <summary>
    /// Battery images must be exactly this size to restore.
    /// </summary>
    private const int RamBytes = 2048;
    private Mpu4MeterReadings? _imported;
    private readonly Mpu4Board _board;
    private readonly byte[] _setImage = [];

    public Mpu4Battery(Mpu4Board board, Mpu4MeterReadings? imported)
    {
        _imported = imported;
        _board = board ?? throw new ArgumentNullException(nameof(board));
        // Read once here; null when there are no imported readings or they state no target.
        TargetPercent = _imported?.TargetPercent;
    }

    /// <summary>The target percentage of the imported meter readings; <c>null</c> when there were none or they
    /// did not state one.</summary>
    public int? TargetPercent { get; }

    public byte[] SetImage
    {
        get => _setImage;
        init => _setImage = RamBattery.Fit(value, RamBytes);
    }

    public byte[] Capture() => _board.Ram.ToArray();

    public string? Restore(ReadOnlySpan<byte> image)
    {
        // Any other length is refused rather than cut or padded; null means the image was loaded.
        if (image.Length != RamBytes)
        {
            return $"it is {image.Length} bytes, not the board's {RamBytes}.";
        }

        _board.LoadRam(image);
        _board.Reset();
        return null;
    }

    public void ClearAndReset()
    {
        // Only ram is wiped and the board reset; meters are not touched here.
        _board.LoadRam([]);
        _board.Reset();
    }

    /// <summary>
    /// A missing or unreadable meters file gives null, which falls back to the imported readings.
    /// </summary>
    public void LoadCompanions(string batteryPath) => RestoreMeters(Mpu4CabinetMeters.Load(Mpu4CabinetMeters.FilePath(batteryPath)));

    /// <summary>
    /// Loads a meter snapshot into the meters, else primes them from the imported meter readings, when there are any.
    /// </summary>
    public void RestoreMeters(long[]? saved)
    {
        // A saved snapshot wins over imported readings; with neither, the meters are left as they
        // are.
        if (saved != null)
        {
            _board.Meters.Restore(saved);
        }
        else if (_imported != null)
        {
            _board.Meters.Restore(Mpu4CabinetMeters.Steps(_imported));
        }
    }

    /// <summary>
    /// A copy, so later meter steps do not change what is written.
    /// </summary>
    public object? CaptureCompanions() => _board.Meters.Steps.ToArray();

    public void WriteCompanions(string batteryPath, object? captured)
    {
        // Anything other than a long array, null included, writes no meters file.
        if (captured is long[] steps)
        {
            Mpu4CabinetMeters.Save(Mpu4CabinetMeters.FilePath(batteryPath), steps);
        }
    }
}
