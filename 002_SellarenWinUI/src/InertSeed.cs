using System.Diagnostics.CodeAnalysis;
using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.WinUI;

/// <summary>
/// The inert Electrocoin ROM the new-ROM wizard offers to seed a cabinet
/// database from.
/// </summary>
internal static class InertSeed
{
    // A minimal profile: one symbol per reel and an empty DIP plan.
    private const string DefaultProfileJson =
        """
        {"name":"inert","reelBands":{"strips":[["0"],["0"],["0"]],"symbolsPerReel":1,"stepsPerSymbol":1},"coilPhaseSequence":["0x01","0x02","0x04","0x08"],"dip":{"name":"inert","cost":["","","",""],"percent":[0,0,0,0,0,0,0,0],"prize":["","","",""],"prizeLadder":[[],[],[],[]],"payoutOff":"","payoutOn":""}}
        """;

    /// <summary>
    /// The built-in default is used when the shipped JSON is null or when it deserializes to null.
    /// </summary>
    internal static RomProfile ChooseProfile(string? shippedProfileJson)
        => (shippedProfileJson is not null
                ? RomProfileJson.Deserialize(shippedProfileJson)
                : null)
            ?? RomProfileJson.Deserialize(DefaultProfileJson);

    /// <summary>
    /// The seed body: a ROM image of the profile's size whose first
    /// instruction jumps to address zero.
    /// </summary>
    internal static byte[] BuildRom(RomProfile profile)
    {
        // RomSizeBytes must be at least 3, or the writes below go out of range. Every byte after
        // the first three stays zero.
        var rom = new byte[profile.RomSizeBytes];
        rom[0] = 0xC3; // JMP
        // The two operand bytes make up address 0x0000, so the program keeps jumping back to its
        // own first instruction.
        rom[1] = 0x00;
        rom[2] = 0x00;
        return rom;
    }
}
