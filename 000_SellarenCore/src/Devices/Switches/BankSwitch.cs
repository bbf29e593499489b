namespace Sellaren.Core.Devices.Switches;

/// <summary>One switch of a bank: its name ("1" to "8" on a DIP bank), whether it is on, and an optional label.</summary>
public sealed record BankSwitch(string Name, bool On, string? Label);
