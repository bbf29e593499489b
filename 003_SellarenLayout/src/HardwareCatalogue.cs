using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout;

// The machine's IO inventory for one ROM: what the game can drive (lamps, LEDs, meters) and what it
// can be driven by (buttons, coin counters, reels, displays). A builder binds a layout's elements
// against this catalogue.
//
// Every list is 0-based. The catalogue is stored as JSON with the layout's serializer options.
public sealed record HardwareCatalogue
{
    public string Rom { get; init; } = "";

    public IReadOnlyList<CatalogLamp> Lamps { get; init; } = Array.Empty<CatalogLamp>();

    public IReadOnlyList<CatalogButton> Buttons { get; init; } = Array.Empty<CatalogButton>();

    public IReadOnlyList<CatalogCoin> Coins { get; init; } = Array.Empty<CatalogCoin>();

    public IReadOnlyList<CatalogReel> Reels { get; init; } = Array.Empty<CatalogReel>();

    public IReadOnlyList<CatalogDisplay> Displays { get; init; } = Array.Empty<CatalogDisplay>();

    // Total number of controller lamp lines; omitted from JSON when zero.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int LampPorts { get; init; }

    /// <summary>
    /// Returns the first lamp with this port and bit, or null when there is none. If the list holds
    /// duplicates, the earlier entry wins.
    /// </summary>
    public CatalogLamp? FindLamp(int port, int bit)
    {
        return Lamps.FirstOrDefault(l => l.Port == port && l.Bit == bit);
    }

    public static HardwareCatalogue Deserialize(string json)
    {
        // Malformed JSON throws JsonException from the serializer. A bare JSON null gets this
        // clearer exception, so callers never receive a null catalogue.
        return JsonSerializer.Deserialize<HardwareCatalogue>(json, LayoutJson.Options)
            ?? throw new InvalidOperationException("Hardware catalogue deserialised to null.");
    }

    public static string Serialize(HardwareCatalogue catalogue)
    {
        // Uses the same options as Deserialize, so a catalogue that is written out reads back the
        // same way.
        return JsonSerializer.Serialize(catalogue, LayoutJson.Options);
    }
}
