namespace Sellaren.Layout.Boards.Proconn;

/// <summary>What the generator reads off the program ROM's own code.</summary>
public static partial class ProconnProfileGenerator
{
    /// <summary>
    /// The two-wire reel step: <c>AND 3; ADD A,A; CP 4; JR NC,+1; INC A; AND 3</c>, the Gray-code
    /// turn of a reel driven on two wires.
    /// </summary>
    private static readonly byte[] GrayCodeStep = [0xE6, 0x03, 0x87, 0xFE, 0x04, 0x30, 0x01, 0x3C, 0xE6, 0x03];

    /// <summary>
    /// The coin mech the program expects: <see cref="ProconnProfile.CodedMech"/> when it reads a port
    /// and masks it with $F2 (<c>IN A,(n); AND $F2</c>) to pick out a coin code, else one line per
    /// coin (<see cref="ProconnProfile.LineMech"/>).
    /// </summary>
    public static string CoinMechOf(byte[] programRom)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        for (var i = 0; i + 3 < programRom.Length; i++)
        {
            if (programRom[i] == 0xDB && programRom[i + 2] == 0xE6 && programRom[i + 3] == 0xF2)
                return ProconnProfile.CodedMech;
        }
        return ProconnProfile.LineMech;
    }

    /// <summary>Whether the program turns its reels on two wires: it carries the Gray-code step.</summary>
    public static bool TwoWireReelsOf(byte[] programRom)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        return programRom.AsSpan().IndexOf(GrayCodeStep) >= 0;
    }
}
