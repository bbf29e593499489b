/*
 * Turns the report-selected-percentage flag on by writing true into layout.json, and off by
 * removing the key rather than writing false, through the shared JSON field writer.
 */
using System.Text.Json.Nodes;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>Writes or removes the report-selected-percentage flag in layout.json.</summary>
internal static class BundlePercentReportWriter
{
    public static bool Write(string bundlePath, bool reportSelected)
    {
        return BundleJsonFieldWriter.Write(bundlePath, "layout.json", null, root =>
        {
            if (reportSelected)
            {
                root["reportSelectedPercentage"] = true;
            }
            else
            {
                root.AsObject().Remove("reportSelectedPercentage");
            }
            return true;
        });
    }
}
