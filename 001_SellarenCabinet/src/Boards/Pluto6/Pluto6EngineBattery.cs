using Sellaren.Cabinet.Boards.Pluto6.Engine;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
/// The battery behind the manual's RAM CLEAR: the engine's battery image, and the clear-and-reset
/// the engine runs on request.
/// </summary>
public sealed class Pluto6EngineBattery : ICabinetBattery
{
    private readonly Pluto6CabinetEngine _engine;

    /// <summary>Creates the battery over a built engine.</summary>
    public Pluto6EngineBattery(Pluto6CabinetEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    /// <inheritdoc/>
    public byte[] Capture() => _engine.CaptureBatteryImage() ?? [];

    /// <inheritdoc/>
    public string? Restore(ReadOnlySpan<byte> image)
    {
        // Hands the image to the engine and always returns null.
        _engine.RestoreBatteryImage(image);
        return null;
    }

    /// <inheritdoc/>
    public void ClearAndReset() => _engine.RequestRamClear();

    // This board keeps no companion files beside its battery.
    /// <inheritdoc/>
    public void LoadCompanions(string batteryPath)
    {
    }

    /// <inheritdoc/>
    public object? CaptureCompanions() => null;

    /// <inheritdoc/>
    public bool MayWrite(string path, out string? refusal)
    {
        refusal = null;
        // No refusal text is ever given, even when writing is declined. The path is not consulted,
        // and only the engine's judgement decides.
        return _engine.BatteryWorthSaving;
    }

    /// <inheritdoc/>
    public void WriteCompanions(string batteryPath, object? captured)
    {
    }
}
