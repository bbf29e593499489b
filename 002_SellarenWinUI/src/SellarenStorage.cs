namespace Sellaren.WinUI;

/// <summary>
/// Where SELLAREN keeps its own files: settings, logs, batteries, caches. The folder handed in
/// through <c>SELLAREN_DATA_DIR</c> (a portable copy or the account's chosen folder) wins over the
/// default under the account's local application data.
/// </summary>
internal static class SellarenStorage
{
    /// <summary>The data folder used when none is handed in: <c>%LOCALAPPDATA%\SELLAREN</c>.</summary>
    public static string DefaultDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELLAREN");

    /// <summary>
    /// The data folder for this process, created on first use. It is read afresh each time, so a
    /// folder dropped by <see cref="PortableMode.DropStaleDataDir"/> at start is not used.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            string folder = PortableMode.DataDir ?? DefaultDataDirectory;
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>A battery (NVRAM) file of the given name, kept at the top of the data folder.</summary>
    public static string BatteryPath(string fileName) => Path.Combine(DataDirectory, fileName);
}
