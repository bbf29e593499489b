/*
 * Builds a settings page of number boxes and toggles from the scorpion4 section of the page
 * context's profile JSON, and turns the controls back into a profile record on demand. Every
 * control edit raises Changed. HasChanges, NeedsRelaunch, Validate and ProfileJsonAfter each
 * rebuild the record through Current instead of tracking edits, and compare it against the profile
 * read at construction.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout.Boards.Scorpion4;
using Sellaren.Layout.Bundles;

namespace Sellaren.WinUI;

/// <summary>
/// The Scorpion 4 board's configuration page. It covers the stake, jackpot and percentage keys, the Start switch
/// and set percentage, the two DIP switch banks as toggles, the reel count and whether a note validator is
/// fitted. It edits a copy of <c>profile.json</c>'s scorpion4 section. ProfileJsonAfter returns
/// <see cref="ConfigurationPageContext.ProfileJson"/> with that section replaced.
/// </summary>
internal sealed class Scorpion4ConfigurationSection : IConfigurationSection
{
    private readonly ConfigurationPageContext _context;
    /// <summary>
    /// The profile as read at construction: it is the baseline for change checks and the template
    /// that Current copies, so members without a control, such as Provenance, keep their read
    /// values.
    /// </summary>
    private readonly Scorpion4Profile _profile;

    private readonly NumberBox _reels;
    private readonly ToggleSwitch[] _dip1;
    private readonly ToggleSwitch[] _dip2;
    private readonly NumberBox _stakeBits;
    private readonly NumberBox _jackpot;
    private readonly NumberBox _percentage;
    private readonly NumberBox _start;
    private readonly NumberBox _setPercent;
    private readonly ToggleSwitch _noteValidator;

    public Scorpion4ConfigurationSection(ConfigurationPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        // A null from ReadProfile aborts construction with InvalidDataException, so a page never
        // exists without a profile to edit.
        _profile = Scorpion4BoardSet.ReadProfile(context.ProfileJson)
            ?? throw new InvalidDataException("The layout's profile.json has no scorpion4 section.");
        // Local function handed to every control, so any edit raises Changed with this section as
        // sender.
        void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        _stakeBits = ConfigurationControls.Number("Stake key bits", _profile.StakeKeyBits, minimum: 0, maximum: 255, Raise);
        _jackpot = ConfigurationControls.Number("Jackpot key", _profile.JackpotKey, minimum: 0, maximum: 255, Raise);
        _percentage = ConfigurationControls.Number("Percentage key", _profile.PercentageKey, minimum: 0, maximum: 255, Raise);
        // Unlike the four required boxes, a null Read from these two optional boxes does not make
        // Current fail; it is stored directly in StartInput or SetPercent.
        _start = ConfigurationControls.OptionalNumber("Start switch", _profile.StartInput, minimum: 0, maximum: 255, Raise);
        _setPercent = ConfigurationControls.OptionalNumber("Set percentage", _profile.SetPercent, minimum: 0, maximum: 100, Raise);
        _reels = ConfigurationControls.Number("Reels", _profile.Reels, minimum: 0, maximum: 8, Raise);
        // DipBank returns the bank's view and hands out its per-switch toggles through the out
        // array, which Bits later packs back into Dip1 and Dip2.
        var dip1 = ConfigurationControls.DipBank("DIP switch bank 1", _profile.Dip1, firstSwitch: 1, Raise, out _dip1);
        var dip2 = ConfigurationControls.DipBank("DIP switch bank 2", _profile.Dip2, firstSwitch: 1, Raise, out _dip2);
        _noteValidator = ConfigurationControls.Toggle("Note validator", _profile.NoteValidator, Raise);

        View = ConfigurationControls.Stack(
            ConfigurationControls.Caption("The keys, Start switch and DIP switches are read by the program when it boots; a key it does "
                + "not accept shows as an alarm such as STAKE KEY ERR. Reels and the note validator change what the cabinet is built with."),

            ConfigurationControls.Header("Keys"),
            ConfigurationControls.Row(_stakeBits, _jackpot, _percentage),
            ConfigurationControls.Row(_start, _setPercent),

            ConfigurationControls.Header("DIP switches"),
            dip1, dip2,

            ConfigurationControls.Header("Cabinet"),
            ConfigurationControls.Row(_reels, _noteValidator),

            ConfigurationControls.Caption(_profile.Provenance ?? string.Empty));
    }

    public FrameworkElement View { get; }

    /// <summary>
    /// When Current is null because a required box is unreadable, this reports no changes;
    /// otherwise it uses the record's != against the original.
    /// </summary>
    public bool HasChanges => Current() is { } current && current != _profile;

    /// <summary>A different reel count or note validator only takes effect after a relaunch.</summary>
    public bool NeedsRelaunch => Current() is { } current
        && (current.Reels != _profile.Reels || current.NoteValidator != _profile.NoteValidator);

    public event EventHandler? Changed;

    public static IConfigurationSection Create(ConfigurationPageContext context) => new Scorpion4ConfigurationSection(context);

    /// <summary>
    /// Passes exactly when Current can build a record.
    /// </summary>
    public string? Validate() => Current() is not null ? null : "Enter a number in every key and reel box.";

    /// <summary>
    /// With unreadable boxes, the unedited profile is serialized instead, so the scorpion4 section
    /// is rewritten with its original values; other sections pass through
    /// ProfileSectionEdit.Replace.
    /// </summary>
    public string ProfileJsonAfter() => ProfileSectionEdit.Replace(_context.ProfileJson, "scorpion4", (Current() ?? _profile).ToJson());

    private Scorpion4Profile? Current()
    {
        // If any of the stake, jackpot, percentage or reel boxes yields no number, the whole
        // record is null.
        if (ConfigurationControls.Read(_stakeBits) is not { } stakeBits
            || ConfigurationControls.Read(_jackpot) is not { } jackpot
            || ConfigurationControls.Read(_percentage) is not { } percentage
            || ConfigurationControls.Read(_reels) is not { } reels)
        {
            return null;
        }
        return _profile with
        {
            StakeKeyBits = stakeBits,
            JackpotKey = jackpot,
            PercentageKey = percentage,
            StartInput = ConfigurationControls.Read(_start),
            SetPercent = ConfigurationControls.Read(_setPercent),
            Reels = reels,
            Dip1 = ConfigurationControls.Bits(_dip1),
            Dip2 = ConfigurationControls.Bits(_dip2),
            NoteValidator = _noteValidator.IsOn,
        };
    }
}
