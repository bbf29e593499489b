using System.Text.Json;
using Sellaren.WinUI.Dialogs;

namespace Sellaren.WinUI;

/// <summary>
/// Where the notes imported with layouts are kept: a "manuals" folder in the data folder, and per
/// layout the list of notes it carries.
/// </summary>
internal sealed class ManualStorage
{
    /// <summary>The data folder the manuals folder lives in.</summary>
    public string InternalStoragePath => SellarenStorage.DataDirectory;

    private string RepublishPath(string referenceId) =>
        Path.Combine(InternalStoragePath, "manuals", referenceId + ".json");

    /// <summary>The notes recorded for the layout; none when nothing was recorded or the record is unreadable.</summary>
    public ManualRepublishState LoadRepublish(string referenceId)
    {
        try
        {
            return JsonSerializer.Deserialize<ManualRepublishState>(File.ReadAllText(RepublishPath(referenceId))) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public void SaveRepublish(string referenceId, ManualRepublishState state)
    {
        var path = RepublishPath(referenceId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(state));
    }
}
