namespace Sellaren.Layout.Library;

// What a file's attributes say about where its bytes are: a cloud placeholder
// whose content is not on this machine carries one of the recall attributes.
public static class LibraryCloud
{
    // Opening the file would bring it down.
    private const int RecallOnOpen = 0x40000;

    // Not opened, but reading the bytes would bring them down.
    private const int RecallOnDataAccess = 0x400000;

    public const int OnlineOnlyMask = RecallOnOpen | RecallOnDataAccess;

    /// <summary>
    /// True when either recall bit is set; the mask is 0x440000, so no other attribute bit changes
    /// the answer.
    /// </summary>
    public static bool IsOnlineOnly(FileAttributes attributes) => (attributes & (FileAttributes)OnlineOnlyMask) != 0;
}
