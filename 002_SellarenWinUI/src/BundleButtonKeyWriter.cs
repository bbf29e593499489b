/*
 * Sets or clears the keyboard chord bound to one button element in a bundle's layout.json, using
 * the shared JSON read-modify-write helper; the element is looked up in the top-level elements
 * array when the target skin is the drawn one, otherwise in the matching skins entry.
 */
using System.Text.Json.Nodes;
using Sellaren.Layout;

namespace Sellaren.WinUI;

internal static class BundleButtonKeyWriter
{
    public static bool Write(string bundlePath, string skinId, string drawnSkinId, string elementId, KeyChord? chord)
    {
        return BundleJsonFieldWriter.Write(bundlePath, "layout.json", null, root =>
        {
            var elements = ResolveElements(root, skinId, drawnSkinId);
            // Both id and type must match, so a missing array, no match, or a non-button with that
            // id returns false and nothing is written.
            if (elements?.OfType<JsonObject>().FirstOrDefault(e => (string?)e["id"] == elementId && (string?)e["type"] == "button") is not { } element)
            {
                return false;
            }

            if (chord is null)
            {
                element.Remove("key");
            }
            else
            {
                element["key"] = new JsonObject { ["key"] = chord.Key, ["modifiers"] = chord.Modifiers };
            }
            return true;
        });
    }

    private static JsonArray? ResolveElements(JsonNode root, string skinId, string drawnSkinId)
    {
        if (skinId == drawnSkinId)
        {
            return root["elements"] as JsonArray;
        }

        return (root["skins"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == skinId)?["elements"] as JsonArray;
    }
}
