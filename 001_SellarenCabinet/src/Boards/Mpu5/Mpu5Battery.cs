using System;
using Sellaren.Core.Boards.Mpu5;

namespace Sellaren.Cabinet.Boards.Mpu5;

/// <summary>
/// The MPU5's memory (<c>ICabinetMemory</c>): the board's ram (<see cref="Mpu5Board.Ram"/>), captured as-is and
/// written back the same, with a set's factory image fitted to the board's ram size. Clear-and-reset wipes the
/// ram and restores every serial device's factory memory before resetting the board. It has no companion files.
/// </summary>
public sealed class Mpu5Battery(Mpu5Board board) : ICabinetBattery
{
    /// <summary>
    /// Starts empty, so a battery built without SetImage hands out an empty image.
    /// </summary>
    private readonly byte[] _setImage = [];

    public byte[] SetImage
    {
        get => _setImage;
        // Fitted to the board's ram length when set, and the getter returns that stored array
        // itself.
        init => _setImage = RamBattery.Fit(value, board.Ram.Length);
    }

    public byte[] Capture() => board.Ram.ToArray();

    public string? Restore(ReadOnlySpan<byte> image)
    {
        // Any other length is refused rather than cut or padded; a message means failure and null
        // means the image was loaded.
        if (image.Length != board.Ram.Length)
        {
            return $"it is {image.Length} bytes, not the board's {board.Ram.Length}.";
        }

        board.LoadRam(image);
        // The reset follows the load so the board restarts from the restored ram.
        board.Reset();
        return null;
    }

    public void ClearAndReset()
    {
        board.LoadRam([]);
        // A board without a serial bus gets only the ram wipe and reset.
        foreach (var device in board.CcTalk?.Devices ?? [])
        {
            device.RestoreFactoryMemory();
            device.Reset();
        }

        // The board resets last, after its serial devices are back at their factory memory.
        board.Reset();
    }

    public void LoadCompanions(string batteryPath)
    {
    }

    public object? CaptureCompanions() => null;

    public void WriteCompanions(string batteryPath, object? captured)
    {
    }
}
