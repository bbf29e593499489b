using System.Text.Json.Nodes;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// Writes or removes the user's ROM-variant selection in layout.json. Null removes the key.
/// </summary>
internal static class BundleRomVariantWriter
{
    public static bool Write(string bundlePath, string? variantId)
    {
        return BundleJsonFieldWriter.Write(bundlePath, "layout.json", null, root =>
        {
            // Only null removes the member; any other string, even an empty one, is stored.
            if (variantId is null)
            {
                root.AsObject().Remove("selectedRomVariantId");
            }
            else
            {
                root["selectedRomVariantId"] = variantId;
            }
            return true;
        });
    }
}
