using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace Sellaren.WinUI;

/// <summary>
/// Writes the at-rest display name in layout.json without disturbing the file's other members.
/// </summary>
internal static class BundleManifestNameWriter
{
    public static bool Write(string bundlePath, string name)
    {
        return BundleJsonFieldWriter.Write(bundlePath, "layout.json", JavaScriptEncoder.UnsafeRelaxedJsonEscaping, root =>
        {
            root["name"] = name;
            return true;
        });
    }
}
