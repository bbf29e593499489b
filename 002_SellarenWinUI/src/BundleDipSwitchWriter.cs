using System.Text.Json.Nodes;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// Writes the dip-switch byte and the optional percentage link index into layout.json. It only sets the keys
/// those two values own; nothing else the bundle carries is disturbed.
/// </summary>
internal static class BundleDipSwitchWriter
{
    public static bool Write(string bundlePath, byte dipByte, int? percentLinkIndex = null)
    {
        return BundleJsonFieldWriter.Write(bundlePath, "layout.json", null, root =>
        {
            // Stored as two lowercase hex digits: 5 becomes "0x05" and 200 becomes "0xc8".
            root["dipSwitches"] = $"0x{dipByte:x2}";
            if (percentLinkIndex.HasValue)
            {
                root["percentLinkIndex"] = percentLinkIndex.Value;
            }
            else
            {
                // With no index, the member is removed rather than set to null.
                root.AsObject().Remove("percentLinkIndex");
            }
            return true;
        });
    }
}
