using System;
using Microsoft.UI.Xaml;

namespace Sellaren.WinUI;

/// <summary>
/// The Electrocoin page's Configuration tab. It holds no settings of its
/// own: this board's configuration lives in its own windows, opened from
/// the two buttons below, so the tab shows a one-line explanation.
/// </summary>
internal sealed class ElectrocoinConfigurationSection : IConfigurationSection
{
    private readonly ConfigurationPageContext _context;

    public ElectrocoinConfigurationSection(ConfigurationPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;

        View = ConfigurationControls.Stack(
            ConfigurationControls.Caption(
                "This board's settings live in its own windows: the DIP switches set the payout "
                + "percentage and options the program reads, and the ROM Profile Editor holds what "
                + "the profiler found in the program."),
            ConfigurationControls.Row(
                ConfigurationControls.ActionButton(
                    "DIP Switches...",
                    () => _context.ShowView("dip-switches")),
                ConfigurationControls.ActionButton(
                    "ROM Profile Editor...",
                    () => _context.ShowView("rom-profile-editor"))));
    }

    public FrameworkElement View { get; }

    // Neither button changes anything in this section.
    public bool HasChanges => false;

    /// <summary>
    /// Nothing here changes, so there is never anything to relaunch for.
    /// </summary>
    public bool NeedsRelaunch => false;

#pragma warning disable CS0067 // nothing here ever changes
    public event System.EventHandler? Changed;
#pragma warning restore CS0067

    public static IConfigurationSection Create(ConfigurationPageContext context) => new ElectrocoinConfigurationSection(context);

    /// <summary>
    /// With no settings in this section, there is never a message to report.
    /// </summary>
    public string? Validate() => null;

    /// <summary>
    /// The section edits nothing, so it hands back the profile JSON it was given, or an empty
    /// string when there is none.
    /// </summary>
    public string ProfileJsonAfter() => _context.ProfileJson ?? string.Empty;
}
