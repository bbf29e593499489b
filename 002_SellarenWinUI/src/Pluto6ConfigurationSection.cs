/*
 * Supplies a configuration-page section with no editable settings, only a caption and a button
 * that asks the page context to show the "plugs-and-switches" view.
 */
using Microsoft.UI.Xaml;

namespace Sellaren.WinUI;

/// <summary>The Pluto 6 section of the configuration page. It holds no settings of its own
/// and leads to the board's Game Configuration window.</summary>
internal sealed class Pluto6ConfigurationSection : IConfigurationSection
{
    private readonly ConfigurationPageContext _context;

    public Pluto6ConfigurationSection(ConfigurationPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        View = ConfigurationControls.Stack(new UIElement[]
        {
            ConfigurationControls.Caption("This board's plugs, DIL switches, keys and validators are set in its Game Configuration window, which applies them to the running cabinet and power-cycles it."),
            ConfigurationControls.ActionButton("Game Configuration...", () => context.ShowView("plugs-and-switches")),
        });
    }

    public FrameworkElement View { get; }

    /// <summary>
    /// Both flags are fixed false, so the page never counts this section as changed or needing a
    /// relaunch.
    /// </summary>
    public bool HasChanges => false;

    public bool NeedsRelaunch => false;

    /// <summary>
    /// Changed is never raised; adding or removing a handler does nothing.
    /// </summary>
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }

    public static IConfigurationSection Create(ConfigurationPageContext context) => new Pluto6ConfigurationSection(context);

    public string? Validate() => null;

    /// <summary>
    /// Hands back the context's profile JSON untouched, or an empty string when it has none.
    /// </summary>
    public string ProfileJsonAfter() => _context.ProfileJson ?? string.Empty;
}
