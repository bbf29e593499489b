using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// <para>A per-element placement on the layout canvas. When a layout covers a multi-node
/// logical machine, each element carries a role and station index saying which physical
/// node owns its lamp bit or button lines.</para>
/// </summary>
/// <param name="Role">Which node owns this element's lamp bit or button lines.</param>
/// <param name="StationIndex">The numbered station of the matching node.</param>
/// <param name="Id">The node-local element id for commands that must address this
/// placement independently of <see cref="ElementId"/>.</param>
/// <param name="EntryPrefix">The machine's address for this element's I/O lines: lamps are
/// addressed by their entry number, buttons by their assigned command line.</param>
/// <param name="DipSwitches">Optional DIP switch byte for the node.</param>
public sealed record LayoutNode(
    NodeRole Role,
    int StationIndex,
    string Id,
    string EntryPrefix,
    [property: JsonConverter(typeof(HexByteJsonConverter))] byte? DipSwitches = null)
{
    /// <summary>
    /// Properties this record does not declare are gathered here on read and written back on
    /// serialization, so fields from a newer schema survive a load and save.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
