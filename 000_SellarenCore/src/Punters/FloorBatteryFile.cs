using Sellaren.Core.Storage;

namespace Sellaren.Core.Punters;

/// <summary>A floor seat's battery kept in the cabinet's own battery file, written atomically.</summary>
public sealed class FloorBatteryFile(string path) : IFloorPersistence
{
    public string Path { get; } = path ?? throw new ArgumentNullException(nameof(path));

    public byte[]? Load()
    {
        try
        {
            return File.Exists(Path) ? File.ReadAllBytes(Path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A battery the cabinet holds is the cabinet's to write.
        if (!OwnedByCabinet) AtomicFile.WriteAllBytes(Path, image);
    }

    public bool OwnedByCabinet => BatteryLock.IsOwned(Path);
}
