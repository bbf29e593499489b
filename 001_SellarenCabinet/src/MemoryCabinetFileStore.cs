/*
 * Keeps files as byte arrays in an in-memory dictionary guarded by one lock, copying bytes on
 * every read and write so callers never share the stored array; paths resolve to themselves.
 */
namespace Sellaren.Cabinet;

/// <summary>
/// The scratch <see cref="ICabinetFileStore"/> — files are kept in
/// memory, holding nothing that persists.
/// </summary>
public sealed class MemoryCabinetFileStore : ICabinetFileStore
{
    /// <summary>
    /// Keys ignore case, so "A.bin" and "a.bin" name one file.
    /// </summary>
    readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    readonly object _gate = new();

    public bool IsScratch => true;

    public string Resolve(string ownerPath) => ownerPath;

    public byte[]? Read(string ownerPath)
    {
        lock (_gate)
        {
            // A missing path yields null.
            return _files.TryGetValue(ownerPath, out var bytes) ? (byte[])bytes.Clone() : null;
        }
    }

    public bool Write(string ownerPath, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        lock (_gate)
        {
            _files[ownerPath] = (byte[])bytes.Clone();
        }
        return true;
    }

    public void Delete(string ownerPath)
    {
        lock (_gate)
        {
            _files.Remove(ownerPath);
        }
    }
}
