using System;
using Sellaren.Core.Boards.Electromech;

namespace Sellaren.Cabinet.Boards.Electromech;

/// <summary>The electromech cabinet's battery and NVRAM contract.</summary>
public sealed class ElectromechBattery : ICabinetBattery
{
    private readonly ElectromechBoard _board;

    /// <summary>Binds the capture contract to one forged machine.</summary>
    public ElectromechBattery(ElectromechBoard board)
    {
        // A null board fails here, not at the first capture.
        _board = board ?? throw new ArgumentNullException(nameof(board));
    }

    /// <inheritdoc />
    public byte[]? Capture() => _board.SaveState();

    /// <inheritdoc />
    public string? Restore(ReadOnlySpan<byte> image) => _board.LoadState(image);

    /// <inheritdoc />
    public void ClearAndReset()
    {
        // The meters are cleared explicitly before the reset, so a clear wipes the counts as well
        // as the machine state.
        _board.Meters.Clear();
        _board.Reset();
    }

    /// <inheritdoc />
    // The electromech image is self-describing; no sidecar exists.
    public void LoadCompanions(string batteryPath) { }

    /// <inheritdoc />
    public object? CaptureCompanions() => null;

    /// <inheritdoc />
    public void WriteCompanions(string batteryPath, object? captured) { }
}
