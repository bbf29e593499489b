/*
 * Writes a PluTo 6 layout manifest as layout.json text using the shared serializer options. The
 * serializer treats the format's LayoutElement as polymorphic, with each element type written
 * under the kind name paired with it in the table.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Layout;

/// <summary>The PluTo 6 format's layout.json: the same options, with the format's own element kinds.</summary>
public static partial class LayoutJson
{
    /// <summary>The element kinds of the PluTo 6 format and the names its layout.json gives them.</summary>
    private static readonly (Type Kind, string Name)[] FormatElementKinds =
    [
        (typeof(Boards.Pluto6.Format.BackgroundElement), "background"),
        (typeof(Boards.Pluto6.Format.StaticImageElement), "staticImage"),
        (typeof(Boards.Pluto6.Format.TextLabelElement), "textLabel"),
        (typeof(Boards.Pluto6.Format.LampElement), "lamp"),
        (typeof(Boards.Pluto6.Format.ButtonElement), "button"),
        (typeof(ReelWindowElement), "reelWindow"),
        (typeof(VfdDisplayElement), "vfdDisplay"),
        (typeof(LedDisplayElement), "ledDisplay"),
        (typeof(MuxLedDisplayElement), "muxLedDisplay"),
        (typeof(Boards.Pluto6.Format.PayoutChuteElement), "payoutChute"),
        (typeof(WinPlanElement), "winPlan"),
        (typeof(VideoDisplayElement), "videoDisplay"),
        (typeof(Boards.Pluto6.Format.GlassOverlayElement), "glassOverlay"),
        (typeof(Boards.Pluto6.Format.MoneyReadoutElement), "moneyReadout"),
    ];

    /// <summary>The PluTo 6 manifest as layout.json text.</summary>
    public static string Serialize(Boards.Pluto6.Format.LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // This uses the same Options as the other formats, so the casing and converters match
        // theirs.
        return JsonSerializer.Serialize(manifest, Options);
    }

    static partial void AddFormatElementKinds(JsonTypeInfo info)
    {
        // The hook changes only the type info for the PluTo 6 layout element base type and leaves
        // every other type as it is. The table's pairing decides which kind name each element type
        // is written under.
        if (info.Type == typeof(Boards.Pluto6.Format.LayoutElement))
        {
            info.PolymorphismOptions = Kinds(FormatElementKinds);
        }
    }
}
