namespace Sellaren.Core.Cpu.M6809;

/// <summary>One decoded 6809 instruction: its mnemonic ("XX" for an illegal opcode), operands ("inv" for an illegal addressing byte) and length in bytes.</summary>
public readonly record struct Mc6809Instruction(ushort Address, string Mnemonic, string Operands, int Length);
