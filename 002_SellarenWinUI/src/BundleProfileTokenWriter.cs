using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// Writes the jackpot-in-tokens flags into the dip section of a bundle's profile.json, touching only that
/// member. Returns false when the profile has no dip section.
/// </summary>
internal static class BundleProfileTokenWriter
{
    public static bool Write(string bundlePath, IReadOnlyList<bool> flags)
    {
        return BundleJsonFieldWriter.Write(bundlePath, "profile.json", JavaScriptEncoder.UnsafeRelaxedJsonEscaping, root =>
        {
            // The root must be an object whose "dip" member is an object. Otherwise the update is
            // declined and the file is left as it was.
            if (root is not JsonObject rootObject
                || rootObject["dip"] is not JsonObject jackpot)
            {
                return false;
            }

            // The whole array is replaced in order; an empty list writes [].
            var array = new JsonArray();
            foreach (var flag in flags)
            {
                array.Add(flag);
            }

            jackpot["jackpotInTokens"] = array;
            return true;
        });
    }
}
