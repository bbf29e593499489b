namespace Sellaren.Cabinet;

/// The cabinet's hook to the device's own file system.
///
/// Everything the cabinet reads or writes lives at a path it was handed: the battery and saves on the owner's side,
/// the ROM pack next to the executable, a published build under the runtime directory.
///
/// A platform that has file handles instead of a directory names an owner path to the cabinet and the store it arrived
/// with turns back into its own address.
///
/// Every method follows the cabinet's own discipline: a probe answers false rather than throwing.
public interface ICabinetFileStore
{
    /// Whether an owner's writes go to scratch: an owner that cannot be turned back into a real address, because a
    /// platform's handle for it has no name.
    bool IsScratch { get; }

    /// The address a file lives at, or null when this platform has no such owner to give it.
    string? Resolve(string ownerPath);

    /// A file's bytes, or null when it has no bytes worth handing back: absent, unreadable, or empty.
    byte[]? Read(string ownerPath);

    /// Writes a file, creating whatever directories its address needs. Returns whether the bytes were kept; a store
    /// that cannot keep them must say so rather than let the next read answer nothing.
    bool Write(string ownerPath, byte[] bytes);

    /// Deletes a file.
    void Delete(string ownerPath);
}
