/*
 * Shows label and value rows for the host cabinet's ROM profile, its SHA-256, and the DIP settings
 * the host resolves from a snapshot of its switches. The constructor stores the host, sets up the
 * chrome, size and placement, hooks Activated and fills the window once. Each Populate clears the
 * grid and rebuilds every row from the host's current values. Each row is a pair of TextBlocks in
 * a two-column grid, on a newly appended auto-height row.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Core.Boards.Electrocoin;
namespace Sellaren.WinUI;

// Inside the namespace, so the board's cabinet style wins over the Sellaren.Cabinet namespace.
using Cabinet = Sellaren.Core.Boards.Electrocoin.Cabinet;

/// <summary>
/// The read-only machine reference window: the build-profile rows and the
/// effective DIP settings, refreshed whenever the window is activated.
/// </summary>
public sealed partial class MachineInfoWindow : Window
{
    /// <summary>
    /// Nothing read from the host is kept: each Populate fetches the profile, SHA and switch
    /// snapshot again.
    /// </summary>
    private readonly ElectrocoinCabinet _host;

    public MachineInfoWindow(ElectrocoinCabinet host)
    {
        _host = host;
        // Must run before Populate, which uses the named elements MachineProfileDetails and
        // MachineInfoSubtitle.
        InitializeComponent();
        
        SellarenWindowChrome.TryApplyMica(this);
        Title = "Machine / ROM Info";

        // The minimum size is only set when the window uses an overlapped presenter.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 380;
            presenter.PreferredMinimumHeight = 520;
        }

        AppWindow.Resize(new Windows.Graphics.SizeInt32(520, 720));
        WindowPlacement.TrackSize(this);
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        Activated += OnWindowActivated;

        Populate();
    }

    private void Populate()
    {
        var profile = _host.Profile;
        var sha = _host.RomSha;
        // The first 8 characters of the SHA are appended only when at least 8 exist. For example,
        // a SHA starting a1b2c3d4 gives "Name  [a1b2c3d4]", while a null or shorter SHA shows just
        // the name.
        MachineInfoSubtitle.Text = sha is not null && sha.Length >= 8
            ? $"{profile.Name}  [{sha[..8]}]"
            : profile.Name;
        BuildProfileRows(profile, sha);
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Both code and pointer activation refresh the rows.
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            Populate();
        }
    }

    private void BuildProfileRows(RomProfile profile, string? sha)
    {
        // Both collections must be cleared because AddProfileRow uses RowDefinitions.Count as the
        // next row index. Leftover rows would push the rebuilt rows below the old ones.
        MachineProfileDetails.Children.Clear();
        MachineProfileDetails.RowDefinitions.Clear();
        // The resolved percentage and its source come from this snapshot of the switches.
        var effective = _host.SnapshotDipSwitches();
        var resolved = _host.ResolveDipSettings(effective);
        AddProfileRow("Name", profile.Name);
        AddProfileRow("Catalogue", profile.CatalogueId);
        AddProfileRow("Cabinet", CabinetLabel(profile.Cabinet));
        AddProfileRow("ROM SHA-256", sha ?? "(unknown)");
        // A non-empty GeneratedBy marks the profile as a draft whatever the SHA. Otherwise it
        // counts as verified only when DeclaredRomSha256 is non-empty.
        AddProfileRow(
            "Profile",
            string.IsNullOrEmpty(profile.GeneratedBy)
                ? (profile.DeclaredRomSha256 is { Length: > 0 }
                    ? "Verified (SHA pinned to this ROM)"
                    : "Unverified (no SHA - runs any ROM)")
                : $"Draft - {profile.GeneratedBy}");
        AddProfileRow("Handshake", profile.Sec.ToString());
        AddProfileRow("Data Pak", profile.HasDataPak ? "Fitted" : "None");
        AddProfileRow("Symbols", profile.Symbols.Name);
        // Any other source value falls through to the current-switch wording.
        string pctSource = resolved.PercentageSource switch
        {
            DipPercentageSource.PercentageLink => "from percentage links",
            DipPercentageSource.NonFunctional => "fixed - percentage switch non-functional",
            DipPercentageSource.Prize => "from prize switches",
            _ => "at current DIP switches",
        };
        AddProfileRow("DIP plan",
            $"{profile.Dip.Name}  ({resolved.Percent}% {pctSource})");
        AddProfileRow("Steps / revolution", profile.StepsPerRevolution.ToString());
        AddProfileRow("Home window", $"{profile.HomeWindowSteps} steps");
        AddProfileRow("Re-home at boot", profile.ReelsRehomeAtBoot ? "Yes" : "No");
        // Each phase byte is shown as two hex digits, so 0x01, 0x02 gives "01 02".
        AddProfileRow("Coil phases", string.Join(" ", profile.CoilPhaseSequence.Select(b => b.ToString("X2"))));
        AddProfileRow("Cash audit base", $"0x{profile.CashAuditMeterBase:X4}");
        AddProfileRow("Coin lockout", profile.CoinLockout is { } lockout
            ? $"limit {lockout.MaxCredit} (credit cell 0x{lockout.CreditCell:X4})"
            : "None");
        // The bit masks are shown as bit numbers. For example, a motor port 0x10 with mask 0x20
        // shows as "0x10.5".
        AddProfileRow("Second hopper", profile.SecondHopper is { } hp
            ? $"{hp.CoinValuePence}p (motor 0x{hp.MotorPort:X2}.{BitIndex(hp.MotorBit)}, "
                + $"opto 0x{hp.OptoPort:X2}.{BitIndex(hp.OptoBit)})"
            : "No");
    }

    private void AddProfileRow(string label, string value)
    {
        // The count before adding is the new row's index, so rows are numbered 0, 1, 2 in call
        // order.
        var r = MachineProfileDetails.RowDefinitions.Count;
        MachineProfileDetails.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = label,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = PanelBrush("TextFillColorSecondaryBrush"),
        };
        Microsoft.UI.Xaml.Controls.Grid.SetRow(l, r);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(l, 0);
        var v = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = value,
            FontSize = 12,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = PanelBrush("TextFillColorPrimaryBrush"),
        };
        Microsoft.UI.Xaml.Controls.Grid.SetRow(v, r);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(v, 1);
        MachineProfileDetails.Children.Add(l);
        MachineProfileDetails.Children.Add(v);
    }

    /// <summary>
    /// Any enum value not listed shows as Unknown.
    /// </summary>
    private static string CabinetLabel(Cabinet cabinet) => cabinet switch
    {
        Cabinet.Casino => "Casino",
        Cabinet.FlatTop => "Flat Top (Pink)",
        Cabinet.Deluxe => "Deluxe (upright)",
        _ => "Unknown",
    };

    /// <summary>
    /// Looks up a theme brush by key in the application's resources.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush PanelBrush(string key)
        => (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key]!;

    /// <summary>
    /// Returns the position of the lowest set bit, so 0x0C gives 2. A zero mask returns 0, which is
    /// the same result as 0x01.
    /// </summary>
    private static int BitIndex(byte mask)
    {
        for (var i = 0; i < 8; i++)
        {
            if ((mask & (1 << i)) != 0)
                return i;
        }

        return 0;
    }
}
