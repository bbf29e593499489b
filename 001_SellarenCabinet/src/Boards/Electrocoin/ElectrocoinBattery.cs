using System;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Storage;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// The Electrocoin cabinet's battery and NVRAM contract. Every rule — the image check and the
/// overwrite guard — is the file format's; the cabinet only names them.
/// </summary>
public sealed class ElectrocoinBattery : ICabinetBattery
{
    private readonly Machine _machine;

    /// <summary>Binds the capture contract to one forged machine.</summary>
    public ElectrocoinBattery(Machine machine)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
    }

    /// <inheritdoc />
    public byte[]? Capture() => CabinetBattery.Encode(_machine);

    /// <inheritdoc />
    public string? Restore(ReadOnlySpan<byte> image)
    {
        // Decode works on an array copy of the span. A failed decode returns the refusal and skips
        // the reset.
        if (!CabinetBattery.Decode(image.ToArray(), _machine))
            return "it is not a battery image this machine can load.";
        // The reset follows a successful decode, so the machine restarts on the loaded RAM.
        _machine.Reset();
        return null;
    }

    /// <inheritdoc />
    // The RAM is scrubbed and the machine re-commissioned exactly as an NVRAM clear
    // leaves it.
    public void ClearAndReset()
    {
        // Commissioning comes after the scrub, so it writes onto cleared RAM.
        _machine.ClearRamAndReset();
        ElectrocoinPowerOn.Commission(_machine);
    }

    /// <inheritdoc />
    public bool MayWrite(string path, out string? refusal)
    {
        refusal = null;
        // When the format doesn't support this machine, the write is refused and refusal stays
        // null. MayOverwrite is consulted only otherwise and may set the reason.
        return CabinetBattery.Supports(_machine) && CabinetBattery.MayOverwrite(path, ref refusal);
    }

    /// <inheritdoc />
    // No companion sidecars exist on Electrocoin.
    public void LoadCompanions(string batteryPath) { }

    /// <inheritdoc />
    public object? CaptureCompanions() => null;

    /// <inheritdoc />
    public void WriteCompanions(string batteryPath, object? captured) { }
}
