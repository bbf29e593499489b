/*
 * Edits the mpu4 section of a layout's profile.json. The constructor parses that section into a
 * baseline profile and builds key boxes, two DIP toggle banks, a coin-mech list and sound toggles
 * from it. Every control reports edits through OnChanged. Current rebuilds a profile from the
 * controls, and HasChanges, NeedsRelaunch, Validate and ProfileJsonAfter all work from its result,
 * which is null while any number box is unreadable.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Bundles;

using static Sellaren.WinUI.ConfigurationControls;

namespace Sellaren.WinUI;

/// <summary>
/// What the loaded MPU4 image has compiled into it, read from the image itself.  The keys and
/// the DIP switches belong to the program: it reads them once, at power-on.
/// </summary>
internal sealed class Mpu4ConfigurationSection : IConfigurationSection
{
    /// <summary>
    /// Current maps the combo box's selected index straight into this array, so the order of the
    /// entries is the order of the list items; the null Value marks the default entry.
    /// </summary>
    private static readonly (string? Value, string Label)[] CoinMechs =
    [
        (null, "One line per coin (default)"),
        ("parallel", "Coded (parallel) mech"),
        ("guilders", "Dutch guilders"),
        ("marks", "Deutschmarks"),
    ];

    private readonly ConfigurationPageContext _context;
    private readonly Mpu4Profile _profile;
    private readonly NumberBox _stake, _jackpot, _percentage, _reels;
    private readonly ToggleSwitch[] _dip1, _dip2;
    private readonly ComboBox _coinMech;
    private readonly ToggleSwitch _sampledSound, _ym2413;

    public Mpu4ConfigurationSection(ConfigurationPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        var profile = Mpu4BoardSet.ReadProfile(context.ProfileJson)
                      ?? throw new InvalidDataException("The layout's profile.json has no mpu4 section.");
        _profile = profile;

        _stake = Number("Stake key", profile.StakeKey, 0, 7, OnChanged);
        _jackpot = Number("Jackpot key", profile.JackpotKey, 0, 15, OnChanged);
        _percentage = Number("Percentage key", profile.PercentageKey, 0, 15, OnChanged);
        // The bounds widen to take in the stored count, so it always lies inside the range: 8
        // reels gives 3 to 8, and 2 reels gives 2 to 6.
        _reels = Number("Reels", profile.Reels, Math.Min(3, profile.Reels),
            Math.Max(6, profile.Reels), OnChanged);

        // The toggles each bank creates come back through the out arrays, which Current later
        // packs back into bits.
        FrameworkElement dip1 = DipBank("DIP switch bank 1", profile.Dip1, 1, OnChanged, out _dip1);
        FrameworkElement dip2 = DipBank("DIP switch bank 2", profile.Dip2, 1, OnChanged, out _dip2);

        _coinMech = new ComboBox { Header = "Coin mech", MinWidth = 240 };
        foreach ((_, string label) in CoinMechs)
        {
            _coinMech.Items.Add(label);
        }
        // A stored "lines" is looked up as null, so it selects the default entry at index 0 just
        // as a missing value does.
        int selected = Array.FindIndex(CoinMechs, mech => mech.Value == (profile.CoinMech == "lines" ? null : profile.CoinMech));
        // A value that matches no entry is appended past the end of CoinMechs, which keeps it
        // visible and selectable.
        if (selected < 0)
        {
            _coinMech.Items.Add(profile.CoinMech);   // A mech recorded by a later program.
            selected = _coinMech.Items.Count - 1;
        }
        _coinMech.SelectedIndex = selected;
        _coinMech.SelectionChanged += (_, _) => OnChanged();

        _sampledSound = Toggle("Sampled-sound card", profile.SampledSound, OnChanged);
        _ym2413 = Toggle("YM2413 sound chip", profile.Ym2413, OnChanged);

        Mpu4CharacteriserProfile? characteriser = profile.Characteriser;
        string program = characteriser is not null
            ? "Characteriser: " + characteriser.Scheme + ", found from the program."
            : "Characteriser: none fitted.";
        View = Stack(
            Caption("The keys and DIP switches are read by the program when it boots. " +
                    "Reels, coin mech and sound change what the cabinet is built with."),
            Header("Keys"),
            Row(_stake, _jackpot, _percentage),
            Header("DIP switches"),
            dip1,
            dip2,
            Header("Cabinet"),
            Row(_reels),
            _coinMech,
            Row(_sampledSound, _ym2413),
            Header("Program"),
            Caption(program),
            Caption(profile.Provenance ?? string.Empty));
    }

    public FrameworkElement View { get; }

    /// <summary>
    /// An unreadable number box yields a null Current, which counts as no change.
    /// </summary>
    public bool HasChanges => Current() is { } current && current != _profile;

    /// <summary>
    /// Only the cabinet fields force a relaunch; key and DIP edits are read by the program when it
    /// boots.
    /// </summary>
    public bool NeedsRelaunch => Current() is { } current
                                 && (current.Reels != _profile.Reels
                                     || current.CoinMech != _profile.CoinMech
                                     || current.SampledSound != _profile.SampledSound
                                     || current.Ym2413 != _profile.Ym2413);

    public event EventHandler? Changed;

    public static IConfigurationSection Create(ConfigurationPageContext context) => new Mpu4ConfigurationSection(context);

    /// <summary>
    /// Returns null when the edits are acceptable, otherwise a message for the user.
    /// </summary>
    public string? Validate()
    {
        Mpu4Profile? candidate = Current();
        if (candidate is null)
        {
            return "Enter a number in every key and reel box.";
        }

        return candidate.SampledSound && candidate.Ym2413
            ? "The YM2413 sits where the sampled-sound card goes: choose one or the other."
            : null;
    }

    /// <summary>
    /// While Current is null, the baseline profile is written back unchanged.
    /// </summary>
    public string ProfileJsonAfter() => ProfileSectionEdit.Replace(_context.ProfileJson, "mpu4", (Current() ?? _profile).ToJson());

    private Mpu4Profile? Current()
    {
        if (Read(_stake) is not { } stake || Read(_jackpot) is not { } jackpot
            || Read(_percentage) is not { } percentage || Read(_reels) is not { } reels)
        {
            return null;
        }

        // Index -1, or the index of an appended unknown mech, falls outside CoinMechs, so the
        // baseline's value is kept.
        string? coinMech = _coinMech.SelectedIndex >= 0 && _coinMech.SelectedIndex < CoinMechs.Length
            ? CoinMechs[_coinMech.SelectedIndex].Value
            : _profile.CoinMech;
        // This reverses the mapping made in the constructor: an untouched default selection still
        // writes "lines", so it compares equal to the baseline and HasChanges stays false.
        if (coinMech is null && _profile.CoinMech == "lines")
        {
            coinMech = "lines";
        }

        // Copying the baseline keeps the fields this page does not edit, such as Characteriser and
        // Provenance.
        return _profile with
        {
            StakeKey = stake,
            JackpotKey = jackpot,
            PercentageKey = percentage,
            Reels = reels,
            Dip1 = Bits(_dip1),
            Dip2 = Bits(_dip2),
            CoinMech = coinMech,
            SampledSound = _sampledSound.IsOn,
            Ym2413 = _ym2413.IsOn,
        };
    }

    /// <summary>
    /// Listeners get no detail about the edit and re-query HasChanges or Validate.
    /// </summary>
    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
