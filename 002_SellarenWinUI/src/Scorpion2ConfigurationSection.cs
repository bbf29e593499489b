/*
 * Builds the Scorpion 2 controls of a layout's configuration page from the profile in the layout's
 * profile.json, and turns them back into an edited profile. Every control reports edits through
 * the Changed event. HasChanges, NeedsRelaunch, Validate and ProfileJsonAfter each rebuild the
 * candidate profile from the controls through Current. Current returns null while the reel or
 * Start box holds no number. ProfileJsonAfter writes the candidate back into the scorpion2 section
 * of the original JSON, or the unedited profile when there is no candidate.
 */
namespace Sellaren.WinUI;

using Sellaren.Layout.Boards.Scorpion2;
using Sellaren.Layout.Bundles;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>
/// The Scorpion 2 board's share of a layout's configuration page: the cabinet
/// build (reel count, start input, the program's DIL switches 1 and 2) and the
/// set percentage, which is kept for reference.
/// </summary>
internal sealed class Scorpion2ConfigurationSection : IConfigurationSection
{
    private readonly ConfigurationPageContext _context;
    private readonly Scorpion2Profile _profile;
    private readonly NumberBox _reels;
    private readonly ToggleSwitch[] _dip1;
    private readonly ToggleSwitch[] _dip2;
    private readonly NumberBox _start;
    private readonly NumberBox _setPercent;

    public Scorpion2ConfigurationSection(ConfigurationPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        // A layout without a scorpion2 section cannot be edited here, so construction fails with
        // InvalidDataException.
        _profile = Scorpion2BoardSet.ReadProfile(context.ProfileJson)
            ?? throw new System.IO.InvalidDataException("The layout's profile.json has no scorpion2 section.");

        // One callback is shared by every control, so any edit raises Changed.
        void Raise() => this.Changed?.Invoke(this, EventArgs.Empty);
        // Reels range from 0 to 6 and the Start input from 0 to 0xFF. The set percentage, from 0
        // to 100, may be left empty.
        _reels = ConfigurationControls.Number("Reels", _profile.Reels, 0, 6, Raise);
        _start = ConfigurationControls.Number("Start input", _profile.StartInput, 0, 0xFF, Raise);
        _setPercent = ConfigurationControls.OptionalNumber("Set percentage", _profile.SetPercent, 0, 100, Raise);

        // Each DipBank call returns the bank's view and hands back its toggle switches through
        // out. Current later reads them into Dip1 and Dip2.
        FrameworkElement bank1 = ConfigurationControls.DipBank(
            "DIL switch bank 1 (switches 2 to 8 are wired)", _profile.Dip1, 1, Raise, out _dip1);
        FrameworkElement bank2 = ConfigurationControls.DipBank(
            "DIL switch bank 2 (switches 10 to 16 are wired)", _profile.Dip2, 9, Raise, out _dip2);

        this.View = ConfigurationControls.Stack(
            ConfigurationControls.Caption(
                "The DIL switches are read by the program when it boots. Reels change what the cabinet is built with. The set percentage is for reference; the program reads its own switches."),
            ConfigurationControls.Header("DIL switches"),
            bank1,
            bank2,
            ConfigurationControls.Header("Cabinet"),
            ConfigurationControls.Row(_reels, _start, _setPercent),
            ConfigurationControls.Caption(_profile.Provenance ?? string.Empty));
    }

    public static IConfigurationSection Create(ConfigurationPageContext context) => new Scorpion2ConfigurationSection(context);

    public FrameworkElement View { get; }

    /// <summary>
    /// Compares the rebuilt profile with the loaded one. While a box is unreadable, Current is null
    /// and this reports no changes.
    /// </summary>
    public bool HasChanges => this.Current() is { } current && current != _profile;

    /// <summary>Only a change of reels needs a relaunch.</summary>
    public bool NeedsRelaunch => this.Current() is { } current && current.Reels != _profile.Reels;

    public event EventHandler Changed;

    /// <summary>
    /// Returns null when both boxes can be read, and the message otherwise.
    /// </summary>
    public string Validate() => this.Current() is not null ? null : "Enter a number in the reel and Start boxes.";

    /// <summary>
    /// Falls back to the loaded profile when the boxes are invalid, so the section is then
    /// rewritten with its original values.
    /// </summary>
    public string ProfileJsonAfter() => ProfileSectionEdit.Replace(
        _context.ProfileJson,
        "scorpion2",
        (this.Current() ?? _profile).ToJson());

    /// <summary>
    /// Copies the loaded profile and overrides only the edited fields, so other fields, such as
    /// Provenance, carry over unchanged.
    /// </summary>
    private Scorpion2Profile Current()
    {
        if (ConfigurationControls.Read(_reels) is not { } reels
            || ConfigurationControls.Read(_start) is not { } start)
        {
            return null;
        }

        return _profile with
        {
            Reels = reels,
            StartInput = start,
            SetPercent = ConfigurationControls.Read(_setPercent),
            Dip1 = ConfigurationControls.Bits(_dip1),
            Dip2 = ConfigurationControls.Bits(_dip2),
        };
    }
}
