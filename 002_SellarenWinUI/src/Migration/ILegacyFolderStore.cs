namespace Sellaren.WinUI.Migration;

/// <summary>
/// Where the legacy folders the user chose, and those an import found, are remembered: the
/// registry on the machine (<see cref="RegistryLegacyFolderStore"/>), memory in the tests.
/// </summary>
internal interface ILegacyFolderStore
{
    /// <summary>The folder kept under <paramref name="valueName"/>, or null when there is none.</summary>
    string? Read(string valueName);

    /// <summary>Keeps <paramref name="path"/> under <paramref name="valueName"/>; false when the store refuses.</summary>
    bool Write(string valueName, string path);

    /// <summary>Forgets <paramref name="valueName"/>; false when the store refuses.</summary>
    bool Clear(string valueName);
}
