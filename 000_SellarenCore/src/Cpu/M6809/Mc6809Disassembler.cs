using System.Globalization;

namespace Sellaren.Core.Cpu.M6809;

/// <summary>
/// Decodes Motorola 6809 machine code one instruction at a time, from any
/// memory the caller reads for it. An illegal opcode decodes as "XX" and an
/// illegal indexed addressing byte as the operand "inv", so a caller can tell
/// a real program from data.
/// </summary>
public sealed class Mc6809Disassembler(Func<int, byte> read)
{
    private enum Mode { Illegal, Inherent, Immediate8, Immediate16, Direct, Extended, Indexed, Relative8, Relative16, Registers }

    private static readonly string[] Memory = ["NEG", null!, null!, "COM", "LSR", null!, "ROR", "ASR", "ASL", "ROL", "DEC", null!, "INC", "TST", "JMP", "CLR"];
    private static readonly string[] Branches = ["BRA", "BRN", "BHI", "BLS", "BCC", "BCS", "BNE", "BEQ", "BVC", "BVS", "BPL", "BMI", "BGE", "BLT", "BGT", "BLE"];
    private static readonly string[] AccumulatorA = ["SUBA", "CMPA", "SBCA", "SUBD", "ANDA", "BITA", "LDA", "STA", "EORA", "ADCA", "ORA", "ADDA", "CMPX", "JSR", "LDX", "STX"];
    private static readonly string[] AccumulatorB = ["SUBB", "CMPB", "SBCB", "ADDD", "ANDB", "BITB", "LDB", "STB", "EORB", "ADCB", "ORB", "ADDB", "LDD", "STD", "LDU", "STU"];
    private static readonly string[] IndexRegisters = ["X", "Y", "U", "S"];

    /// <summary>Decodes the instruction at an address.</summary>
    public Mc6809Instruction Disassemble(ushort address)
    {
        var at = address;
        var opcode = Next(ref at);
        var page = 0;
        if (opcode is 0x10 or 0x11)
        {
            page = opcode;
            opcode = Next(ref at);
        }
        var (mnemonic, mode) = page switch
        {
            0x10 => Page2(opcode),
            0x11 => Page3(opcode),
            _ => Page1(opcode),
        };
        if (mode == Mode.Illegal)
        {
            return new(address, "XX", string.Empty, (ushort)(at - address));
        }
        var operands = Operands(mode, ref at);
        return new(address, mnemonic, operands, (ushort)(at - address));
    }

    private static (string, Mode) Page1(byte op)
    {
        var low = op & 0x0F;
        switch (op >> 4)
        {
            case 0x0: return Memory[low] is { } m0 ? (m0, Mode.Direct) : Illegal;
            case 0x1:
                return op switch
                {
                    0x12 => ("NOP", Mode.Inherent), 0x13 => ("SYNC", Mode.Inherent), 0x16 => ("LBRA", Mode.Relative16),
                    0x17 => ("LBSR", Mode.Relative16), 0x19 => ("DAA", Mode.Inherent), 0x1A => ("ORCC", Mode.Immediate8),
                    0x1C => ("ANDCC", Mode.Immediate8), 0x1D => ("SEX", Mode.Inherent), 0x1E => ("EXG", Mode.Registers),
                    0x1F => ("TFR", Mode.Registers), _ => Illegal,
                };
            case 0x2: return (Branches[low], Mode.Relative8);
            case 0x3:
                return op switch
                {
                    0x30 => ("LEAX", Mode.Indexed), 0x31 => ("LEAY", Mode.Indexed), 0x32 => ("LEAS", Mode.Indexed),
                    0x33 => ("LEAU", Mode.Indexed), 0x34 => ("PSHS", Mode.Immediate8), 0x35 => ("PULS", Mode.Immediate8),
                    0x36 => ("PSHU", Mode.Immediate8), 0x37 => ("PULU", Mode.Immediate8), 0x39 => ("RTS", Mode.Inherent),
                    0x3A => ("ABX", Mode.Inherent), 0x3B => ("RTI", Mode.Inherent), 0x3C => ("CWAI", Mode.Immediate8),
                    0x3D => ("MUL", Mode.Inherent), 0x3F => ("SWI", Mode.Inherent), _ => Illegal,
                };
            case 0x4: return Memory[low] is { } ma && low != 0x0E ? (ma + "A", Mode.Inherent) : Illegal;
            case 0x5: return Memory[low] is { } mb && low != 0x0E ? (mb + "B", Mode.Inherent) : Illegal;
            case 0x6: return Memory[low] is { } mi ? (mi, Mode.Indexed) : Illegal;
            case 0x7: return Memory[low] is { } me ? (me, Mode.Extended) : Illegal;
            case 0x8:
                return op switch
                {
                    0x87 or 0x8F => Illegal,
                    0x83 or 0x8C or 0x8E => (AccumulatorA[low], Mode.Immediate16),
                    0x8D => ("BSR", Mode.Relative8),
                    _ => (AccumulatorA[low], Mode.Immediate8),
                };
            case 0x9: return (AccumulatorA[low], Mode.Direct);
            case 0xA: return (AccumulatorA[low], Mode.Indexed);
            case 0xB: return (AccumulatorA[low], Mode.Extended);
            case 0xC:
                return op switch
                {
                    0xC7 or 0xCD or 0xCF => Illegal,
                    0xC3 or 0xCC or 0xCE => (AccumulatorB[low], Mode.Immediate16),
                    _ => (AccumulatorB[low], Mode.Immediate8),
                };
            case 0xD: return (AccumulatorB[low], Mode.Direct);
            case 0xE: return (AccumulatorB[low], Mode.Indexed);
            default: return (AccumulatorB[low], Mode.Extended);
        }
    }

    private static (string, Mode) Page2(byte op)
    {
        if (op is >= 0x21 and <= 0x2F)
        {
            return ("L" + Branches[op & 0x0F], Mode.Relative16);
        }
        return op switch
        {
            0x3F => ("SWI2", Mode.Inherent),
            0x83 or 0x93 or 0xA3 or 0xB3 => ("CMPD", Group(op, Mode.Immediate16)),
            0x8C or 0x9C or 0xAC or 0xBC => ("CMPY", Group(op, Mode.Immediate16)),
            0x8E or 0x9E or 0xAE or 0xBE => ("LDY", Group(op, Mode.Immediate16)),
            0x9F or 0xAF or 0xBF => ("STY", Group(op, Mode.Immediate16)),
            0xCE or 0xDE or 0xEE or 0xFE => ("LDS", Group(op, Mode.Immediate16)),
            0xDF or 0xEF or 0xFF => ("STS", Group(op, Mode.Immediate16)),
            _ => Illegal,
        };
    }

    private static (string, Mode) Page3(byte op) => op switch
    {
        0x3F => ("SWI3", Mode.Inherent),
        0x83 or 0x93 or 0xA3 or 0xB3 => ("CMPU", Group(op, Mode.Immediate16)),
        0x8C or 0x9C or 0xAC or 0xBC => ("CMPS", Group(op, Mode.Immediate16)),
        _ => Illegal,
    };

    private static (string, Mode) Illegal => (string.Empty, Mode.Illegal);

    /// <summary>The addressing mode of an opcode in the 8x-Fx groups, by its column.</summary>
    private static Mode Group(byte op, Mode immediate) => ((op >> 4) & 0x3) switch
    {
        0 => immediate,
        1 => Mode.Direct,
        2 => Mode.Indexed,
        _ => Mode.Extended,
    };

    private string Operands(Mode mode, ref ushort at)
    {
        switch (mode)
        {
            case Mode.Immediate8: return "#" + Hex(Next(ref at), 2);
            case Mode.Immediate16: return "#" + Hex(Word(ref at), 4);
            case Mode.Direct: return "<" + Hex(Next(ref at), 2);
            case Mode.Extended: return Hex(Word(ref at), 4);
            case Mode.Registers: return Hex(Next(ref at), 2);
            case Mode.Relative8:
            {
                var offset = (sbyte)Next(ref at);
                return Hex((ushort)(at + offset), 4);
            }
            case Mode.Relative16:
            {
                var offset = (short)Word(ref at);
                return Hex((ushort)(at + offset), 4);
            }
            case Mode.Indexed: return Indexed(ref at);
            default: return string.Empty;
        }
    }

    private string Indexed(ref ushort at)
    {
        var post = Next(ref at);
        var register = IndexRegisters[(post >> 5) & 0x3];
        if ((post & 0x80) == 0)
        {
            var offset = (post & 0x10) != 0 ? (post & 0x1F) - 0x20 : post & 0x1F;
            return offset.ToString(CultureInfo.InvariantCulture) + "," + register;
        }
        var indirect = (post & 0x10) != 0;
        string? operand = (post & 0x0F) switch
        {
            0x0 when !indirect => "," + register + "+",
            0x1 => "," + register + "++",
            0x2 when !indirect => ",-" + register,
            0x3 => ",--" + register,
            0x4 => "," + register,
            0x5 => "B," + register,
            0x6 => "A," + register,
            0x8 => ((sbyte)Next(ref at)).ToString(CultureInfo.InvariantCulture) + "," + register,
            0x9 => ((short)Word(ref at)).ToString(CultureInfo.InvariantCulture) + "," + register,
            0xB => "D," + register,
            0xC => ((sbyte)Next(ref at)).ToString(CultureInfo.InvariantCulture) + ",PCR",
            0xD => ((short)Word(ref at)).ToString(CultureInfo.InvariantCulture) + ",PCR",
            0xF when indirect && (post & 0x60) == 0 => Hex(Word(ref at), 4),
            _ => null,
        };
        return operand is null ? "inv" : indirect ? "[" + operand + "]" : operand;
    }

    private byte Next(ref ushort at) => read(at++);

    private ushort Word(ref ushort at) => (ushort)((Next(ref at) << 8) | Next(ref at));

    private static string Hex(int value, int digits) => "$" + value.ToString("X" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
}
