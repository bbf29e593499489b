namespace Sellaren.WinUI;

/// <summary>A recent layout on the welcome screen: its file name, and the path it opens.</summary>
public sealed record RecentLayoutRow(string Name, string Path);

/// <summary>One bank of the lamp matrix's named-lamp list.</summary>
public sealed record NamedLampBank(IReadOnlyList<NamedLampRow> Lamps);

/// <summary>A named lamp in the lamp matrix list: its name and whether it is lit now.</summary>
public sealed record NamedLampRow(string Name, string State);
