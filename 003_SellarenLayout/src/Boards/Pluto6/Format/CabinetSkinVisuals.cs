using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Applies a cabinet skin to a layout's elements.
///
/// <para>The base layout holds each element's <i>own</i> visuals - its own colour, its own glass, its
/// own image - and that is the base that editing acts upon. A skin lays a sparse set of visual
/// overrides over it without touching that base, so each skin can give the cabinet its own lamps,
/// buttons, bezel and font.</para>
/// </summary>
public static class CabinetSkinVisuals
{
    /// <summary>Which visual properties a skin may restyle, per element kind - its JSON names.
    /// Anything else about an element stays per-cabinet and unshareable.</summary>
    private static readonly IReadOnlyDictionary<Type, IReadOnlySet<string>> VisualNames =
        new Dictionary<Type, IReadOnlySet<string>>
        {
            [typeof(BackgroundElement)] = Names("colour", "image", "fit"),
            [typeof(StaticImageElement)] = Names("image", "fit"),
            [typeof(TextLabelElement)] = Names(
                "text", "fontSize", "colour", "fontFamily", "weight", "align", "verticalAlign",
                "characterSpacing", "wrap", "backgroundColour", "borderColour", "borderThickness",
                "cornerRadius"),
            [typeof(LampElement)] = Names(
                "image", "litImage", "shape", "backlit", "caption", "fontSize",
                "onColour", "offColour", "onTextColour", "offTextColour",
                "borderColour", "borderThickness", "cornerRadius", "bloomRadius",
                "glowColour", "haloOpacity"),
            [typeof(ButtonElement)] = Names(
                "image", "litImage", "caption", "subCaption", "fontSize",
                "litColour", "dimColour", "litTextColour", "textColour",
                "borderColour", "cornerRadius", "bloomRadius", "glowColour", "haloOpacity"),
            [typeof(ReelWindowElement)] = Names(
                "showPayline", "showDiagnostics", "cornerRadius",
                "frameColour", "windowColour", "paylineColour"),
            [typeof(VfdDisplayElement)] = Names(
                "fontSize", "fontFamily", "characterSpacing", "glassColour",
                "borderColour", "glowColour", "cornerRadius"),
            [typeof(LedDisplayElement)] = Names(
                "placeholder", "fontSize", "fontFamily", "characterSpacing", "glassColour",
                "borderColour", "glowColour", "cornerRadius"),
            [typeof(PayoutChuteElement)] = Names(
                "coinDiameter", "finish", "showTray", "trayColour",
                "coinBrightness", "weathering"),
            [typeof(WinPlanElement)] = Names(
                "caption", "showCaption", "panelColour", "awardColour",
                "captionColour", "borderColour", "cornerRadius"),
            [typeof(VideoDisplayElement)] = Names(
                "screenColour", "bezelColour", "bezelThickness", "cornerRadius"),
            [typeof(GlassOverlayElement)] = Names("image", "fit", "opacity"),
            [typeof(MoneyReadoutElement)] = Names(
                "fontSize", "fontFamily", "colour", "align",
                "backgroundColour", "borderColour", "borderThickness", "cornerRadius"),
        };

    /// <summary>
    /// Ordinal, so a skin's names must match the JSON property names exactly, casing included.
    /// </summary>
    private static IReadOnlySet<string> Names(params string[] names) =>
        new HashSet<string>(names, StringComparer.Ordinal);

    /// <summary>
    /// The manifest as the cabinet looks in one skin - the base unchanged when <paramref name="skinId"/>
    /// names no skin (or names none), so a layout without skins draws exactly as before.
    /// </summary>
    public static LayoutManifest Resolve(LayoutManifest manifest, Guid? skinId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var skin = Find(manifest, skinId);
        // The same instance comes back, so callers can tell by reference that nothing was skinned.
        if (skin is null) return manifest;

        return manifest with
        {
            BackgroundColour = skin.BackgroundColour ?? manifest.BackgroundColour,
            Elements = [.. manifest.Elements.Select(element => Resolve(element, skin))],
        };
    }

    /// <summary>One element in one skin - unchanged when the skin overrides nothing on it.</summary>
    public static LayoutElement Resolve(LayoutElement element, CabinetSkin? skin)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Lookup is by exact runtime type, so a kind missing from VisualNames is never restyled.
        if (skin is null || !VisualNames.TryGetValue(element.GetType(), out var visuals)) return element;

        var kind = KindOf(element);
        // An override must match both id and kind; if several match, the first one wins.
        var over = skin.Overrides.FirstOrDefault(item =>
            string.Equals(item.ElementId, element.Id, StringComparison.Ordinal)
            && string.Equals(item.Kind, kind, StringComparison.Ordinal));
        if (over is null) return element;

        // This is a fresh serialisation, so writing into it never touches the base element.
        var node = ElementNode(element);
        foreach (var (name, value) in over.Visuals)
        {
            // Only names the cabinet defines on this element overlay; anything else in the
            // document is another cabinet's dialect and does not belong here.
            if (visuals.Contains(name)) node[name] = JsonNode.Parse(value.GetRawText());
        }

        // The round trip through the layout's own JSON options rebuilds the element as its record
        // kind.
        return node.Deserialize<LayoutElement>(LayoutJson.Options)
               ?? throw new JsonException("A skinned layout element deserialised to null.");
    }

    /// <summary>The visual piece of <paramref name="element"/> a skin may carry - every defined
    /// visual input at its current value. <paramref name="targetElementId"/> addresses the element
    /// the override lands on - normally <paramref name="element"/>'s own id.</summary>
    public static SkinElementOverride Capture(LayoutElement element, string targetElementId)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetElementId);

        var visuals = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // A kind without visual names captures an empty override.
        if (VisualNames.TryGetValue(element.GetType(), out var names))
        {
            // Every visual name is captured, changed or not. ReadProperty throws if a listed name
            // maps to no property.
            foreach (var name in names) visuals[name] = ReadProperty(element, name);
        }

        return new SkinElementOverride
        {
            ElementId = targetElementId,
            Kind = KindOf(element),
            Visuals = visuals,
        };
    }

    /// <summary>
    /// A skin-mode edit, landed where it belongs: the visual inputs the edit changed become overrides
    /// of the <i>active skin</i>, the base element takes only the edit's non-visual changes - and any
    /// other skin keeps wearing whatever it did. <paramref name="edited"/> is the element as the skin
    /// now shows it.
    /// </summary>
    /// <remarks>
    /// Per visual input the edit changed: the skin's override is dropped where the base already holds
    /// the new value, otherwise it is set to the new value. Visual inputs the edit left alone keep
    /// whatever override they had.
    /// </remarks>
    public static LayoutManifest ApplyEdit(LayoutManifest manifest, Guid skinId, LayoutElement edited)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(edited);

        var skin = Find(manifest, skinId) ?? throw new InvalidOperationException(
            $"The layout has no skin '{skinId}'.");
        // When nothing matches, FirstOrDefault gives (null, 0), which the null check below
        // catches.
        var position = manifest.Elements.Select((item, index) => (item, index))
            .FirstOrDefault(item => string.Equals(item.item.Id, edited.Id, StringComparison.Ordinal));
        var previous = position.item ?? throw new InvalidOperationException(
            $"The layout has no element '{edited.Id}' to edit.");
        // The VisualNames set is chosen by type, so a change of kind would compare against the
        // wrong names.
        if (previous.GetType() != edited.GetType())
            throw new InvalidOperationException("A skin edit cannot change an element's kind.");

        // The skin's own, BASE and EDITED documents - everything below is a comparison of the three.
        var worn = Resolve(previous, skin);
        var wearing = ElementNode(worn);
        var asEdited = ElementNode(edited);
        var node = ElementNode(previous);
        VisualNames.TryGetValue(previous.GetType(), out var visuals);
        // For a kind with no visual names, every change goes to the base and no override is
        // written.
        visuals ??= new HashSet<string>(StringComparer.Ordinal);

        // The BASE moves by exactly the edit's non-visual delta - the visual inputs stay as the base
        // document carries them, which is what makes it the skin-neutral cabinet.
        foreach (var name in wearing.Select(item => item.Key)
                     .Union(asEdited.Select(item => item.Key), StringComparer.Ordinal))
        {
            // The type discriminator must stay as the base has it.
            if (name == "type" || visuals.Contains(name)) continue;
            if (!JsonNode.DeepEquals(wearing[name], asEdited[name]))
            {
                var value = asEdited[name];
                // A JsonNode can have only one parent, so it is cloned out of asEdited before
                // being attached here.
                if (value is not null) node[name] = value.DeepClone();
                else node.Remove(name);
            }
        }

        var base_ = node.Deserialize<LayoutElement>(LayoutJson.Options)
                    ?? throw new JsonException("An edited base element deserialised to null.");

        var overrides = skin.Overrides.ToList();
        // The existing override is found by element id and kind, as Resolve matches it.
        var index = overrides.FindIndex(item => string.Equals(item.ElementId, edited.Id, StringComparison.Ordinal)
            && string.Equals(item.Kind, KindOf(edited), StringComparison.Ordinal));
        var entry = index >= 0 ? overrides[index] : new SkinElementOverride
        {
            ElementId = edited.Id,
            Kind = KindOf(edited),
        };
        var visualsKept = new Dictionary<string, JsonElement>(entry.Visuals, StringComparer.Ordinal);

        foreach (var name in visuals)
        {
            var then = ReadProperty(worn, name);
            var after = ReadProperty(edited, name);
            // The edit left this input as the skin wore it, so its override, if any, is kept as it
            // is.
            if (JsonEquals(then, after)) continue;                        // the skin wears it on, unchanged.

            // Example: base colour red, skin override blue. An edit to red drops the override; an
            // edit to green sets it to green.
            if (JsonEquals(ReadProperty(base_, name), after))
                visualsKept.Remove(name);                                 // the override was redundant.
            else
                visualsKept[name] = after;                                // this cabinet's own now.
        }

        // An entry with no visuals is removed, so the skin stays sparse.
        if (visualsKept.Count == 0) { if (index >= 0) overrides.RemoveAt(index); }
        else
        {
            var kept = entry with { Visuals = visualsKept };
            if (index >= 0) overrides[index] = kept; else overrides.Add(kept);
        }

        // ToArray copies, so the incoming manifest's element list is left unchanged.
        var elements = manifest.Elements.ToArray();
        elements[position.index] = base_;

        return manifest with
        {
            Elements = elements,
            Skins = manifest.Skins.Select(item => item.Id == skinId ? item with { Overrides = overrides } : item).ToArray(),
        };
    }

    /// <summary>
    /// Both a null id and an id that names no skin give null.
    /// </summary>
    public static CabinetSkin? Find(LayoutManifest manifest, Guid? skinId) =>
        skinId is { } id ? manifest.Skins.FirstOrDefault(skin => skin.Id == id) : null;

    /// <summary>The kind name a skin override is keyed by, for an element's record kind.</summary>
    public static string KindOf(LayoutElement element) => element switch
    {
        BackgroundElement => "background",
        StaticImageElement => "staticImage",
        TextLabelElement => "textLabel",
        LampElement => "lamp",
        ButtonElement => "button",
        ReelWindowElement => "reelWindow",
        VfdDisplayElement => "vfdDisplay",
        LedDisplayElement => "ledDisplay",
        PayoutChuteElement => "payoutChute",
        WinPlanElement => "winPlan",
        VideoDisplayElement => "videoDisplay",
        GlassOverlayElement => "glassOverlay",
        MoneyReadoutElement => "moneyReadout",
        _ => element.GetType().Name,
    };

    /// <summary>The element's own document form - the same serialisation the layout file uses, element id included.</summary>
    private static JsonObject ElementNode(LayoutElement element) =>
        JsonSerializer.SerializeToNode(element, LayoutJson.Options)?.AsObject()
        ?? throw new JsonException("A layout element serialised to null.");

    private static JsonElement ReadProperty(LayoutElement element, string jsonName)
    {
        var type = element.GetType();
        // The match goes only through the naming policy, or the CLR name when there is none, and
        // the first hit wins.
        var property = type.GetProperties()
                           .FirstOrDefault(candidate =>
                               string.Equals(LayoutJson.Options.PropertyNamingPolicy?.ConvertName(candidate.Name) ?? candidate.Name,
                                   jsonName, StringComparison.Ordinal))
                       ?? throw new InvalidOperationException($"Element kind {type.Name} has no visual property '{jsonName}'.");
        var value = property.GetValue(element);
        // Serialising with the declared type keeps the form the layout file would write.
        return JsonSerializer.SerializeToElement(value, property.PropertyType, LayoutJson.Options);
    }

    /// <summary>
    /// Both sides are parsed before comparing, so differences in raw text formatting don't count as
    /// a change.
    /// </summary>
    private static bool JsonEquals(JsonElement left, JsonElement right) =>
        JsonNode.DeepEquals(JsonNode.Parse(left.GetRawText()), JsonNode.Parse(right.GetRawText()));
}
