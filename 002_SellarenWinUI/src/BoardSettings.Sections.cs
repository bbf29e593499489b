namespace Sellaren.WinUI;

using System;

/// <summary>
/// The context handed to the cabinet autoplay settings section.
/// </summary>
/// <param name="Settings">The editor settings the section edits.</param>
/// <param name="ApplyAutoplayDriver">Reapplies the autoplay driver after a section edit.</param>
public sealed record CabinetAutoplaySectionContext(EditorSettings Settings, Action ApplyAutoplayDriver);
