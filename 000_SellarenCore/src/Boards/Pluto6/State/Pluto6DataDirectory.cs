namespace Sellaren.Core.Boards.Pluto6.State;

/// <summary>
/// The one folder everything Pluto 6 writes about itself lives in: batteries, machine states,
/// logs, the card cache and the records mined for programs.
/// </summary>
public static class Pluto6DataDirectory
{
    /// <summary>The environment variable that moves the folder, for a portable or test run.</summary>
    public const string Variable = "PFME_DATA_DIR";

    /// <summary>
    /// <see cref="Variable"/> where it is set, else <c>Sellaren/Pluto6</c> under the user's local
    /// application data. The folder is created if it is not there.
    /// </summary>
    public static string Resolve()
    {
        var configured = Environment.GetEnvironmentVariable(Variable);
        var folder = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify), "Sellaren", "Pluto6")
            : Path.GetFullPath(configured);
        Directory.CreateDirectory(folder);
        return folder;
    }
}
