namespace Sellaren.Core.Devices.Switches;

/// <summary>A switch panel: the switches it carries.</summary>
public sealed record SwitchPanelSettings(IReadOnlyList<SwitchDefinition> Switches);
