using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// <para>One selectable ROM bundle inside a <see cref="RomBinding"/>, such as a game version
/// selection. Unknown fields are kept in <see cref="ExtensionData"/> so newer schemas can be
/// deserialized.</para>
/// </summary>
public sealed record LayoutRomVariant
{
    /// <summary>
    /// A field absent from the JSON keeps this initializer, so readers get a string rather than
    /// null unless the JSON holds an explicit null.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// <para>Editor-facing variant name, such as Green or Red for a game version.</para>
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// <para>Path to the game binary packaged inside the selected bundle, when the variant
    /// outputs one.</para>
    /// </summary>
    public string GameRom { get; init; } = "";

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
