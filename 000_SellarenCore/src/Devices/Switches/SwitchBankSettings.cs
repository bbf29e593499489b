namespace Sellaren.Core.Devices.Switches;

/// <summary>A bank of switches (a DIP bank) and how each one is set.</summary>
public sealed record SwitchBankSettings(IReadOnlyList<BankSwitch> Switches)
{
    /// <summary>Whether the switch of that name is on; a switch the bank lacks is off.</summary>
    public bool IsOn(string name) => Switches.Any(s => s.Name == name && s.On);
}
