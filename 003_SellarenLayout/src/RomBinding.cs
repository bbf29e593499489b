using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>A ROM a layout is bound to, by role and SHA-256.</summary>
public sealed record RomBinding(RomRole Role, string Sha256)
{
    /// <summary>
    /// Unknown JSON properties are kept here and written back, so a round trip loses nothing.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
