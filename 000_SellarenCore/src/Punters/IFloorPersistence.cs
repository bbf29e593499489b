namespace Sellaren.Core.Punters;

/// <summary>Where a floor seat keeps its machine's battery between hands.</summary>
public interface IFloorPersistence
{
    /// <summary>The battery image kept, or null where none is.</summary>
    byte[]? Load();

    /// <summary>Keeps a battery image.</summary>
    void Save(byte[] image);

    /// <summary>Whether the cabinet holds the battery, so the floor must leave it alone.</summary>
    bool OwnedByCabinet { get; }
}
