using Microsoft.UI.Xaml;

namespace Sellaren.WinUI;

/// <summary>
/// One board's settings section of the configuration window: its view, whether it holds edits,
/// their check, and the profile.json they make.
/// </summary>
public interface IConfigurationSection
{
    /// <summary>The section's controls, shown under the board's heading.</summary>
    FrameworkElement View { get; }

    /// <summary>True when the section's edits differ from the profile it was built from.</summary>
    bool HasChanges { get; }

    /// <summary>True when the edits take effect only after the layout is reloaded.</summary>
    bool NeedsRelaunch { get; }

    /// <summary>Raised on every edit, so the window re-reads HasChanges and validates again.</summary>
    event EventHandler? Changed;

    /// <summary>The first problem with the edits, or <c>null</c> when they can be applied.</summary>
    string? Validate();

    /// <summary>The whole profile.json with the section's edits in place.</summary>
    string ProfileJsonAfter();
}
