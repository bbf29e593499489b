using System;
using System.Collections.Generic;
using System.IO;
using Sellaren.Core.Chips.CcTalk;

namespace Sellaren.Cabinet;

/// <summary>
/// Carries a cabinet's ccTalk device memories along with the battery's working copy.
///
/// Decorates rather than reimplements: the inner battery still owns its own file and image;
/// this only forwards to it and adds a companion file, the ccTalk store. That file is written
/// beside the battery file and read back after the inner battery's companions.
/// </summary>
public sealed class CcTalkMemoryBattery : ICabinetBattery
{
    private readonly ICabinetBattery _inner;
    private readonly IReadOnlyList<CcTalkDevice> _devices;

    public CcTalkMemoryBattery(ICabinetBattery inner, IReadOnlyList<CcTalkDevice> devices)
    {
        this._inner = inner ?? throw new ArgumentNullException(nameof(inner));
        this._devices = devices ?? throw new ArgumentNullException(nameof(devices));
    }

    public IReadOnlyList<CcTalkDevice> CcTalkDevices => this._devices;
    public byte[] Capture() => this._inner.Capture();     // the working copy, as the inner battery would
    public string Restore(ReadOnlySpan<byte> image) => this._inner.Restore(image);
    public void ClearAndReset()
    {
        // A full reset returns each device's memory to its factory default before the inner
        // battery resets.
        foreach (var device in this._devices) device.RestoreFactoryMemory();
        this._inner.ClearAndReset();
    }
    public byte[] SetImage => this._inner.SetImage;

    // ---- companions: the battery file's sidecar ------------------------------------------

    public void LoadCompanions(string batteryPath)
    {
        // The inner battery's companions load first; the ccTalk memories follow, read from the
        // sidecar beside the battery file.
        this._inner.LoadCompanions(batteryPath);
        try
        {
            var gcSp = CcTalkMemoryStore.PathBeside(batteryPath);
            // The sidecar is read only while the battery file itself exists, so a sidecar left
            // without its battery file is ignored.
            if (File.Exists(batteryPath) && File.Exists(gcSp))
                CcTalkMemoryStore.TryRestore(this._devices, File.ReadAllBytes(gcSp));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A sidecar that cannot be read leaves the devices' memories as they are.
        }
    }
    /// <summary>
    /// Captured as a pair with the inner companions first, the only shape WriteCompanions accepts.
    /// </summary>
    public object CaptureCompanions() => (this._inner.CaptureCompanions(), CcTalkMemoryStore.Save(this._devices));
    public bool MayWrite(string path, out string? refusal) => this._inner.MayWrite(path, out refusal);
    public void WriteCompanions(string batteryPath, object captured)
    {
        // Any other captured object writes nothing, not even the inner battery's companions.
        if (captured is not ValueTuple<object, byte[]>(var inner, var gcSp)) return;
        // The inner companions are written before the sidecar, so a failed sidecar write leaves
        // them already on disk.
        this._inner.WriteCompanions(batteryPath, inner);
        var gcSpPath = CcTalkMemoryStore.PathBeside(batteryPath);
        // Writing a temporary file and then moving it over means a write that fails partway leaves
        // the previous sidecar intact.
        var tmp = gcSpPath + ".tmp";
        File.WriteAllBytes(tmp, gcSp);
        File.Move(tmp, gcSpPath, overwrite: true);
    }
}
