using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Sellaren.Layout;

/// <summary>
/// The JSON form of layout.json and of everything stored beside it: camelCase names, enums by
/// camelCase name, indented, and each element under the kind its <c>type</c> member names.
/// </summary>
public static partial class LayoutJson
{
    /// <summary>The element kinds of a layout and the names layout.json gives them.</summary>
    private static readonly (Type Kind, string Name)[] ElementKinds =
    [
        (typeof(BackgroundElement), "background"),
        (typeof(StaticImageElement), "staticImage"),
        (typeof(TextLabelElement), "textLabel"),
        (typeof(LampElement), "lamp"),
        (typeof(ButtonElement), "button"),
        (typeof(ReelElement), "reel"),
        (typeof(SegmentDisplayElement), "segmentDisplay"),
        (typeof(LampSegmentDisplayElement), "lampSegmentDisplay"),
        (typeof(AlphaDisplayElement), "alphaDisplay"),
        (typeof(DotMatrixDisplayElement), "dotMatrixDisplay"),
        (typeof(DotAlphaDisplayElement), "dotAlphaDisplay"),
        (typeof(DotGridDisplayElement), "dotGridDisplay"),
        (typeof(PayoutChuteElement), "payoutChute"),
        (typeof(VideoScreenElement), "videoScreen"),
        (typeof(MoneyReadoutElement), "moneyReadout"),
        (typeof(PriceOfPlayElement), "priceOfPlay"),
        (typeof(PrizeCardElement), "prizeCard"),
        (typeof(MeterElement), "meter"),
        (typeof(StatsPanelElement), "statsPanel"),
        (typeof(HopperIndicatorElement), "hopperIndicator"),
        (typeof(GlassOverlayElement), "glassOverlay"),
    ];

    /// <summary>The options every layout document is read and written with.</summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        // Hand-edited files need not put an element's "type" first.
        AllowOutOfOrderMetadataProperties = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { AddElementKinds } },
    };

    /// <summary>The manifest as layout.json text.</summary>
    public static string Serialize(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return JsonSerializer.Serialize(manifest, Options);
    }

    /// <summary>A manifest read from layout.json text, without the schema checks of <see cref="LayoutSchema"/>.</summary>
    /// <exception cref="JsonException">The text is not a layout manifest.</exception>
    public static LayoutManifest Deserialize(string json) =>
        JsonSerializer.Deserialize<LayoutManifest>(json, Options)
        ?? throw new JsonException("The layout manifest deserialised to null.");

    private static void AddElementKinds(JsonTypeInfo info)
    {
        if (info.Type == typeof(LayoutElement))
        {
            info.PolymorphismOptions = Kinds(ElementKinds);
        }

        AddFormatElementKinds(info);
    }

    /// <summary>The polymorphism of an element base: the kinds under their names, in the <c>type</c> member.</summary>
    private static JsonPolymorphismOptions Kinds(IEnumerable<(Type Kind, string Name)> kinds)
    {
        var options = new JsonPolymorphismOptions { TypeDiscriminatorPropertyName = "type" };
        foreach (var (kind, name) in kinds)
        {
            options.DerivedTypes.Add(new JsonDerivedType(kind, name));
        }

        return options;
    }

    /// <summary>Adds the element kinds of the PluTo 6 format, where its model is built.</summary>
    static partial void AddFormatElementKinds(JsonTypeInfo info);
}
