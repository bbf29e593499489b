using System.Text.Json;

namespace Sellaren.Layout.Editing;

/// <summary>
/// The pictures a saved layout keeps: those its manifest names anywhere (elements, skins, reel
/// theme and the rest), and those a rule says the board implies; the others are left out.
/// </summary>
public static class AssetPruner
{
    /// <summary>The assets <paramref name="manifest"/> uses or <paramref name="keep"/> asks for; <paramref name="dropped"/> counts the rest.</summary>
    public static Dictionary<string, byte[]> Prune(LayoutManifest manifest, IReadOnlyDictionary<string, byte[]> assets,
        out int dropped, Func<string, bool>? keep = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(assets);
        // Every string the manifest writes is a candidate reference, so no field that names a
        // picture can be missed.
        var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var document = JsonDocument.Parse(LayoutJson.Serialize(manifest)))
            Collect(document.RootElement, named);
        var kept = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, bytes) in assets)
        {
            if (named.Contains(path) || keep?.Invoke(path) == true) kept[path] = bytes;
        }
        dropped = assets.Count - kept.Count;
        return kept;
    }

    private static void Collect(JsonElement element, HashSet<string> named)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                named.Add(element.GetString()!);
                break;
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject()) Collect(property.Value, named);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) Collect(item, named);
                break;
        }
    }
}
