using System;
using System.Buffers.Binary;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// The Scorpion5 game's own layout options, pulled out of its parameter sections.
///
/// <para>
/// Section ids: <c>{56,"LED_MODE"}</c>, <c>{165,"S5_ALPHA"}</c>, <c>{93,"COIN_SET"}</c>, <c>{144,"HOPPER"}</c>,
/// <c>{94,"OLD_HOPPER1"}/{97,"OLD_HOPPER2"}</c>, <c>{145,"MECH"}</c>,
/// <c>{95,"DESABLER"}</c>, <c>{87,"PICTYPE0"}</c>, <c>{88,"PICTYPE1"}</c>.
/// </para>
/// </summary>
public sealed record Scorpion5LayoutOptions
{
    public const uint LedModeSection = 56;
    public const uint S5AlphaSection = 165;
    public const uint CoinSetSection = 93;
    public const uint HopperSection = 144;
    public const uint OldHopper1Section = 94;
    public const uint OldHopper2Section = 97;
    public const uint MechSection = 145;
    public const uint DesSection = 95;
    public const uint PicType0Section = 87;
    public const uint PicType1Section = 88;

    /// <summary>
    /// Matches the hopper type that HopperModel names Sch2.
    /// </summary>
    public const int Sch2 = 1;

    /// <summary>
    /// Every option is null when its section is absent.
    /// </summary>
    public int? LedMode { get; init; }
    /// <summary>
    /// Any nonzero value counts as fitted.
    /// </summary>
    public bool? S5Alpha { get; init; }
    public int? CoinSet { get; init; }

    /// <summary>D&amp;A bits: 1 coin mech, 2 note validator, 4/8 hopper 1/2.</summary>
    public int? DesFlags { get; init; }

    /// <summary>Hopper types already +1 in the file.</summary>
    public int? Hopper1Type { get; init; }

    /// <summary>
    /// Uses the same +1 encoding as Hopper1Type.
    /// </summary>
    public int? Hopper2Type { get; init; }

    public int? CoinMechType { get; init; }

    public int? NoteValidatorType { get; init; }

    public int? PicType0 { get; init; }
    public int? PicType1 { get; init; }

    /// <summary>D&amp;A flags folded into named booleans.</summary>
    public bool? CoinMechDes => DesFlags is { } f ? (f & 1) != 0 : null;
    public bool? NoteValidatorDes => DesFlags is { } f ? (f & 2) != 0 : null;
    public bool? Hopper1Des => DesFlags is { } f ? (f & 4) != 0 : null;
    public bool? Hopper2Des => DesFlags is { } f ? (f & 8) != 0 : null;

    /// <summary>
    /// Reads the sections a given binary carries; hoppers fall back to the old-edition sections.
    /// </summary>
    public static Scorpion5LayoutOptions FromSections(FmlSections sections)
    {
        ArgumentNullException.ThrowIfNull(sections);

        int? hopper1;
        int? hopper2;
        byte[]? hopper = sections.Get(HopperSection);
        // A HOPPER section shorter than 8 bytes is treated as absent, and the old sections are
        // read instead.
        if (hopper is not null && hopper.Length >= 8)
        {
            // HOPPER: i32 HOPPERTYPE_I1, i32 HOPPERTYPE_I2, already +1.
            hopper1 = BinaryPrimitives.ReadInt32LittleEndian(hopper);
            hopper2 = BinaryPrimitives.ReadInt32LittleEndian(hopper.AsSpan(4));
        }
        else
        {
            // OLD_HOPPER1/OLD_HOPPER2 hold the types without the +1.
            hopper1 = sections.Int(OldHopper1Section) is { } o1 ? o1 + 1 : null;
            // The +1 keeps both editions on one scale: an old type 0 becomes 1, which HopperModel
            // names Sch2.
            hopper2 = sections.Int(OldHopper2Section) is { } o2 ? o2 + 1 : null;
        }

        // MECH: the note validator type is the i32 at bytes 4..8.
        byte[]? mech = sections.Get(MechSection);
        // A MECH section shorter than 8 bytes gives no note validator, while the coin mech type is
        // still read from it.
        int? noteValidator = mech is { Length: >= 8 }
            ? BinaryPrimitives.ReadInt32LittleEndian(mech.AsSpan(4))
            : null;

        return new Scorpion5LayoutOptions
        {
            LedMode = sections.Int(LedModeSection),
            S5Alpha = sections.Int(S5AlphaSection) is { } a ? a != 0 : null,
            CoinSet = sections.Int(CoinSetSection),
            DesFlags = sections.Int(DesSection),
            Hopper1Type = hopper1,
            Hopper2Type = hopper2,
            CoinMechType = sections.Int(MechSection),
            NoteValidatorType = noteValidator,
            PicType0 = sections.Int(PicType0Section),
            PicType1 = sections.Int(PicType1Section)
        };
    }

    /// <summary>The hopper model a fitted section names, or null when it does not name one.</summary>
    public static string? HopperModel(int type) => type switch
    {
        1 => "Sch2",
        2 => "Sch3",
        3 => "Sch5",
        _ => null
    };
}
