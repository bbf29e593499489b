namespace Sellaren.WinUI;

/// <summary>
/// The first start of an installed copy on a data folder that has never been set up starts from
/// the defaults: settings left by an earlier copy are set aside, and the folder is stamped so this
/// happens once. A folder prepared through <see cref="DataFolderChoice"/> carries the stamp already.
/// </summary>
internal static class InstallDefaults
{
    internal const string StampName = ".factory-reset-done";
    private const string SettingsName = "settings.json";
    private const string StampText = "defaults applied at first start";

    /// <summary>
    /// Applies the defaults when this is an installed copy starting on an unstamped data folder. An
    /// arcade child leaves the data folder to its parent.
    /// </summary>
    public static void ApplyIfFirstInstall(bool arcadeChild)
    {
        if (arcadeChild || AppVersionInfo.InstalledVersion is null) return;
        try
        {
            Apply(SellarenStorage.DataDirectory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            OpenLog.Write("start: install defaults not applied: " + e.Message);
        }
    }

    /// <summary>
    /// Sets an earlier copy's settings aside as settings.json.old and stamps the folder; returns
    /// false when the folder is stamped already.
    /// </summary>
    internal static bool Apply(string dataFolder)
    {
        string stamp = Path.Combine(dataFolder, StampName);
        if (File.Exists(stamp)) return false;
        string settings = Path.Combine(dataFolder, SettingsName);
        if (File.Exists(settings)) File.Move(settings, settings + ".old", overwrite: true);
        File.WriteAllText(stamp, StampText);
        return true;
    }
}
