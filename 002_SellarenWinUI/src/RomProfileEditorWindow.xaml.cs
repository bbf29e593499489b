/*
 * Shows the ROM profile of an ElectrocoinCabinet host in a form that opens read-only, can be
 * switched to editing, and is written back to a bundle through RomProfileWriter. Populate copies
 * _loadedProfile into text boxes, combo boxes and toggle switches, and SetEditing switches those
 * controls between locked and editable. TryBuildProfile parses every field back, collects all
 * problems in one shared error list, and builds the result as a with-copy of _loadedProfile, so
 * properties the form has no control for keep their loaded values. A successful save or revert
 * replaces _loadedProfile, returns the form to read-only mode and offers to raise ReloadRequested.
 * PopulateEnumBoxes must run before Populate, because combo items are selected by their enum name
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Sellaren.Core.Boards.Electrocoin;

using Windows.Foundation;

namespace Sellaren.WinUI;

// Inside the namespace, so the board's cabinet style wins over the Sellaren.Cabinet namespace.
using Cabinet = Sellaren.Core.Boards.Electrocoin.Cabinet;

public sealed partial class RomProfileEditorWindow : Window
{
    /// <summary>
    /// Supplies the ROM SHA, which ResolveSha and Populate read again each time, and the profile
    /// shown when the window opens.
    /// </summary>
    private readonly ElectrocoinCabinet _host;
    /// <summary>
    /// Bundle location passed to RomProfileWriter for saving, for reverting and for the snapshot
    /// check that enables the Revert button.
    /// </summary>
    private readonly string _bundlePath;
    /// <summary>
    /// The baseline the form shows and the record each save is copied from. It changes only after a
    /// successful save or revert, so Cancel can always restore it.
    /// </summary>
    private RomProfile _loadedProfile;
    /// <summary>
    /// Mirrors the current mode so that UpdateForcedPercentEnabled, which also runs from the
    /// switch's toggle event, can combine it with the fixed-percentage switch.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// At most one help window exists at a time; the field is reset to null when that window
    /// closes.
    /// </summary>
    private HelpWindow _helpWindow;

    /// <summary>
    /// Raised only when the user picks Reload in the dialog that follows a save or revert; choosing
    /// Later raises nothing.
    /// </summary>
    public event Action ReloadRequested;

    public RomProfileEditorWindow(ElectrocoinCabinet host, string bundlePath)
        {
            _host = host;
            _bundlePath = bundlePath;
            // Taken from the host before the form is built, so Populate below has a profile to
            // show.
            _loadedProfile = host.Profile;

            // Named controls are not set until InitializeComponent runs, so every later step of
            // the constructor depends on it coming first.
            InitializeComponent();
            SellarenWindowChrome.TryApplyMica(this);

            Title = "ROM Profile Editor";
            // The minimum size applies only when the window uses an overlapped presenter; any
            // other presenter keeps its defaults.
            if(AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 420;
            presenter.PreferredMinimumHeight = 580;
        }

            AppWindow.Resize(new Windows.Graphics.SizeInt32(620, 820));

        WindowPlacement.TrackSize(this);
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        // Order matters here. The combo boxes need their name lists before Populate selects items
        // by name, and SetEditing(false) runs last so the filled form opens locked.
        PopulateEnumBoxes();
            Populate();
            SetEditing(false);
        }

        /// <summary>
        /// Fills the enum-backed combo boxes with their option names.
        /// Called once at construction; <see cref="Populate"/> only
        /// toggles the selection.
        /// </summary>
        private void PopulateEnumBoxes()
        {
            // Items are enum names as strings. Populate selects them with ToString and
            // TryParseEnum reads them back with Enum.TryParse, so all three must agree on the same
            // names.
            CabinetBox.ItemsSource = Enum.GetValues<Cabinet>()
                .Select(c => c.ToString())
                .ToList();
            SecPolicyBox.ItemsSource = Enum.GetValues<SecPolicy>()
                .Select(s => s.ToString())
                .ToList();
        }

        /// <summary>
        /// Populates all form fields from <see cref="_loadedProfile"/>.
        /// Called on open, after a save, and after a revert.
        /// </summary>
        private void Populate()
        {
            // The SHA comes from the host when it has one and falls back to the profile's declared
            // value, the same rule ResolveSha uses.
            var p = _loadedProfile;
            string sha = _host.RomSha;
            if (string.IsNullOrEmpty(sha))
            {
                sha = p.DeclaredRomSha256;
            }

            // The subtitle adds the first eight characters of the SHA to the name. For example, a
            // 64-character hash for profile N shows "N  [" plus the first eight characters plus
            // "]"; a null SHA or one shorter than eight characters shows the name alone.
            ProfileSubtitle.Text = sha is { Length: >= 8 }
                ? $"{p.Name}  [{sha[..8]}]"
                : p.Name;

            // Main
            NameBox.Text = p.Name;
            ModelNameBox.Text = p.ModelName;
            FamilyBox.Text = p.Family;
            JackpotBox.Text = p.Jackpot;
            CabinetBox.SelectedItem = p.Cabinet.ToString();
            // A null sound ROM shows as an empty box, and TryBuildProfile turns an empty or blank
            // box back into null.
            SoundRomBox.Text = p.SoundRom ?? "";
            ElcIdBox.Text = p.ElcId;
            BuildStampBox.Text = p.BuildStamp;
            CatalogueIdBox.Text = p.CatalogueId;
            RunsInSellarenSwitch.IsOn = p.RunsInSellaren;

            // Mechanics
            StepsPerRevolutionBox.Text = p.StepsPerRevolution.ToString();
            HomeWindowStepsBox.Text = p.HomeWindowSteps.ToString();
            // Invariant culture makes the decimal separator a dot in every locale, which matches
            // the invariant parse in TryParseDouble.
            ReelRenderSymbolOffsetBox.Text = p.ReelRenderSymbolOffset.ToString(CultureInfo.InvariantCulture);
            ReelsRehomeAtBootSwitch.IsOn = p.ReelsRehomeAtBoot;
            RestoreReelsToHomeAtBootSwitch.IsOn = p.RestoreReelsToHomeAtBoot;
            MultiStepCoilDecodeSwitch.IsOn = p.MultiStepCoilDecode;
            HopperFloatCoinsBox.Text = p.HopperFloatCoins.ToString();
            BankUnitTenPBox.Text = p.BankUnitTenP.ToString();
            PayoutSlideUnitTenPBox.Text = p.PayoutSlideUnitTenP.ToString();
            // The switch shows whether a lockout plan exists. With no plan both boxes are blank,
            // and saving with the switch off stores null.
            CoinLockoutEnabledSwitch.IsOn = p.CoinLockout is not null;
            // The credit cell is shown as four hex digits with a 0x prefix, so 0x1A appears as
            // "0x001A", which TryParseHexUShort accepts back.
            CoinLockoutCreditCellBox.Text = p.CoinLockout is { } cl ? $"0x{cl.CreditCell:X4}" : "";
            CoinLockoutMaxCreditBox.Text = p.CoinLockout is { } cl2 ? $"{cl2.MaxCredit}" : "";
            SynthesiseCashMetersSwitch.IsOn = p.SynthesiseCashMeters;

            // DIP
            for (int i = 0; i < 8; i++)
            {
                // There are always eight boxes. Missing labels show blank, and labels past the
                // eighth are not shown; they are not saved either, since TryBuildProfile writes
                // exactly eight.
                DipLabelBox(i).Text = i < p.DipLabels.Count ? p.DipLabels[i] : "";
            }

            // One entry per percentage, in order, so the combo's SelectedIndex equals the
            // percentage index. For example, percentages 70 and 78 give "Index 0 - 70%" and "Index
            // 1 - 78%".
            var comboEntries = new List<string>(p.Dip.Percentages.Select((pct, i) => $"Index {i} - {pct}%"));
            ForcedPercentCombo.ItemsSource = comboEntries;
            // A null forced index selects the first entry, and so does an index outside the list;
            // with three entries, index 5 selects index 0.
            int comboIdx = p.Dip.ForcedPercentIndex ?? 0;
            ForcedPercentCombo.SelectedIndex = comboIdx >= 0 && comboIdx < comboEntries.Count
                ? comboIdx
                : 0;
            PercentageFixedSwitch.IsOn = p.Dip.PercentageIsFixed;
            // Runs after the switch has been set, so the combo's enabled state follows the loaded
            // value.
            UpdateForcedPercentEnabled();

            // Lamps
            SetLampAddress(LampHold1PortBox, LampHold1BitBox, p.Lamps.Hold1);
            SetLampAddress(LampHold2PortBox, LampHold2BitBox, p.Lamps.Hold2);
            SetLampAddress(LampHold3PortBox, LampHold3BitBox, p.Lamps.Hold3);
            SetLampAddress(LampCollectPortBox, LampCollectBitBox, p.Lamps.Collect);
            // The Cancel, bank-collect and insert-coin lamps are optional and show as two blank
            // boxes when absent; every other lamp is always present.
            SetNullableLampAddress(LampCancelPortBox, LampCancelBitBox, p.Lamps.Cancel);
            SetLampAddress(LampStartPortBox, LampStartBitBox, p.Lamps.Start);
            SetLampAddress(LampAutoPortBox, LampAutoBitBox, p.Lamps.Auto);
            SetLampAddress(LampNudges3PortBox, LampNudges3BitBox, p.Lamps.NudgesRemaining3);
            SetLampAddress(LampNudges2PortBox, LampNudges2BitBox, p.Lamps.NudgesRemaining2);
            SetLampAddress(LampNudges1PortBox, LampNudges1BitBox, p.Lamps.NudgesRemaining1);
            SetNullableLampAddress(LampBankCollectPortBox, LampBankCollectBitBox, p.Lamps.BankCollect);
            SetNullableLampAddress(LampInsertCoinPortBox, LampInsertCoinBitBox, p.Lamps.InsertCoin);

            // Coins
            SetCoinLine(CoinTenPPortBox, CoinTenPBitMaskBox, p.Coins.TenPence);
            SetCoinLine(CoinTwentyPPortBox, CoinTwentyPBitMaskBox, p.Coins.TwentyPence);
            SetCoinLine(CoinFiftyPPortBox, CoinFiftyPBitMaskBox, p.Coins.FiftyPence);
            SetCoinLine(CoinOnePoundPortBox, CoinOnePoundBitMaskBox, p.Coins.OnePound);
            SetCoinLine(CoinTwentyPTokenPortBox, CoinTwentyPTokenBitMaskBox, p.Coins.TwentyPenceToken);

            // Sec / Versions
            SecPolicyBox.SelectedItem = p.Sec.ToString();
            HasDataPakSwitch.IsOn = p.HasDataPak;
            SecResetDrainsReceiverSwitch.IsOn = p.SecResetDrainsReceiver;
            MatrixSenseIdleLowPort6Bit5Switch.IsOn = p.MatrixSenseIdleLowPort6Bit5;
            IssC331DipWiringSwitch.IsOn = p.IssC331DipWiring;
            IssA983KeyWiringSwitch.IsOn = p.IssA983KeyWiring;
            AutoPayoutDipSwitch.IsOn = p.AutoPayoutDip;
            CasinoGameEnableLowSwitch.IsOn = p.CasinoGameEnableLow;
            CasinoGameEnableOnCoinSwitch.IsOn = p.CasinoGameEnableOnCoin;
            Issa933CompensatorBatteryWipeSwitch.IsOn = p.Issa933CompensatorBatteryWipe;

            // Raw hex
            CashAuditMeterBaseBox.Text = $"0x{p.CashAuditMeterBase:X4}";
            for (int i = 0; i < 8; i++)
            {
                // Boxes past the end of the loaded sequence show 0x00. TryBuildProfile always
                // saves eight bytes, so a four-byte sequence comes back as eight bytes whose last
                // four are zero.
                CoilPhaseBox(i).Text = i < p.CoilPhaseSequence.Length
                    ? $"0x{p.CoilPhaseSequence[i]:X2}"
                    : "0x00";
            }

            // Audit meter indices
            AuditCashInBox.Text = p.AuditMeters.CashInIndex?.ToString() ?? "";
            AuditCashOutBox.Text = p.AuditMeters.CashOutIndex?.ToString() ?? "";
            AuditTokensInBox.Text = p.AuditMeters.TokensInIndex?.ToString() ?? "";
            AuditTokensOutBox.Text = p.AuditMeters.TokensOutIndex?.ToString() ?? "";
            AuditRefillsBox.Text = p.AuditMeters.RefillsIndex?.ToString() ?? "";

            // Price / pool cells
            PriceCreditCellBox.Text = p.PriceCreditCell is { } pcc ? $"0x{pcc:X4}" : "";
            FlatTopPriceTableBox.Text = p.FlatTopPriceTable is { } ptb ? $"0x{ptb:X4}" : "";
            HopperLevelCellBox.Text = p.HopperLevelCell is { } hlc ? $"0x{hlc:X4}" : "";

            // George RAM map
            PopulateGeorgeCells(p.GeorgeCells);

            // Revert stays disabled when the writer reports no original snapshot for this bundle.
            // SetEditing only changes the button's visibility, so this is the only place its
            // enabled state is set.
            RevertButton.IsEnabled = RomProfileWriter.HasOriginalSnapshot(_bundlePath);
        }

        /// <summary>
        /// Mirrors BuildGeorgeRamMap field by field. Address cells are shown as four hex digits and
        /// single values as two, optional cells show blank when null, and flags go to switches.
        /// </summary>
        private void PopulateGeorgeCells(GeorgeRamMap g)
        {
            GeorgeSpinTriggerBox.Text = $"0x{g.SpinTrigger:X4}";
            GeorgeHoldsOfferedBox.Text = $"0x{g.HoldsOffered:X4}";
            GeorgeHoldsOfferedValueBox.Text = $"0x{g.HoldsOfferedValue:X2}";
            GeorgeHoldsOfferedIsNonZeroCountSwitch.IsOn = g.HoldsOfferedIsNonZeroCount;
            GeorgeBankBox.Text = $"0x{g.Bank:X4}";
            GeorgeBankIs16BitSwitch.IsOn = g.BankIs16Bit;
            GeorgeBankDisplayCellBox.Text = g.BankDisplayCell is { } bdc ? $"0x{bdc:X4}" : "";
            GeorgeCreditLoBox.Text = $"0x{g.CreditLo:X4}";
            GeorgeCreditHiBox.Text = $"0x{g.CreditHi:X4}";
            GeorgeWinLineBox.Text = $"0x{g.WinLine:X4}";
            GeorgeWinLineNoWinBox.Text = $"0x{g.WinLineNoWin:X2}";
            GeorgeWinFromSymbolsSwitch.IsOn = g.WinFromSymbols;
            GeorgeNudgeStateBox.Text = $"0x{g.NudgeState:X4}";
            GeorgeNudgesRemainingBox.Text = $"0x{g.NudgesRemaining:X4}";
            GeorgeHoldNudgeReelMaskBox.Text = $"0x{g.HoldNudgeReelMask:X4}";
            GeorgeConfirmHoldsViaReelMaskSwitch.IsOn = g.ConfirmHoldsViaReelMask;
            GeorgeLastDisplayedBox.Text = $"0x{g.LastDisplayed:X4}";
            GeorgeAutoplayFlagBox.Text = $"0x{g.AutoplayFlag:X4}";
            GeorgeNudgeOfferFromLampSwitch.IsOn = g.NudgeOfferFromLamp;
            GeorgeHoldOfferFromLampSwitch.IsOn = g.HoldOfferFromLamp;
            GeorgeNudgesViaLampOnlySwitch.IsOn = g.NudgesViaLampOnly;
            GeorgeNudgeTakeCellBox.Text = g.NudgeTakeCell is { } ntc ? $"0x{ntc:X4}" : "";
            GeorgeNudgeTakeValueBox.Text = $"0x{g.NudgeTakeValue:X2}";
            GeorgeMachineAutoHoldsNoHoldOfferSwitch.IsOn = g.MachineAutoHoldsNoHoldOffer;
            GeorgeDeclineHoldsWithCancelSwitch.IsOn = g.DeclineHoldsWithCancel;
            GeorgeHoldPromptCellBox.Text = g.HoldPromptCell is { } hpc ? $"0x{hpc:X4}" : "";
        }

        /// <summary>
        /// A required lamp; its port and bit are both shown in decimal, which ParseLampAddress
        /// reads back.
        /// </summary>
        private static void SetLampAddress(TextBox portBox, TextBox bitBox, LampAddress address)
        {
            portBox.Text = address.Port.ToString();
            bitBox.Text = address.Bit.ToString();
        }

        private static void SetNullableLampAddress(
            TextBox portBox,
            TextBox bitBox,
            LampAddress? address)
        {
            portBox.Text = address?.Port.ToString() ?? "";
            bitBox.Text = address?.Bit.ToString() ?? "";
        }

        /// <summary>
        /// The bit mask is shown as two hex digits, so a mask of 5 appears as "0x05"; an absent
        /// line leaves both boxes empty.
        /// </summary>
        private static void SetCoinLine(TextBox portBox, TextBox bitMaskBox, CoinLine? line)
        {
            portBox.Text = line?.Port.ToString() ?? "";
            bitMaskBox.Text = line is { } l ? $"0x{l.BitMask:X2}" : "";
        }

        /// <summary>
        /// Maps a 0-based index onto a fixed list of named boxes so that loops can reach them. An
        /// index outside the list throws rather than wrapping around.
        /// </summary>
        private static TextBox IndexedBox(int index, params TextBox[] boxes)
        {
            if (index < 0 || index >= boxes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return boxes[index];
        }

        /// <summary>
        /// Eight boxes at indices 0 to 7, which matches the eight-step loops in Populate and
        /// TryBuildProfile.
        /// </summary>
        private TextBox DipLabelBox(int index) => IndexedBox(index,
            DipLabel0Box, DipLabel1Box, DipLabel2Box, DipLabel3Box,
            DipLabel4Box, DipLabel5Box, DipLabel6Box, DipLabel7Box);

        private TextBox CoilPhaseBox(int index) => IndexedBox(index,
            CoilPhase0Box, CoilPhase1Box, CoilPhase2Box, CoilPhase3Box,
            CoilPhase4Box, CoilPhase5Box, CoilPhase6Box, CoilPhase7Box);

        /// <summary>
        /// Toggles between read-only viewing (Edit / Revert / Help /
        /// Close visible) and editing (OK / Cancel visible, all inputs
        /// unlocked).
        /// </summary>
        private void SetEditing(bool editing)
        {
            // Stored first so that UpdateForcedPercentEnabled, called below, reads the new mode.
            _editing = editing;

            // Text boxes use IsReadOnly, which keeps them focusable and
            // selectable for copying - unlike IsEnabled=false.
            foreach (var box in AllTextBoxes())
            {
                box.IsReadOnly = !editing;
                // IsEnabled is forced to true, so IsReadOnly alone decides whether a text box can
                // be edited.
                box.IsEnabled = true;
            }

            // ComboBoxes and ToggleSwitches have no IsReadOnly, so they
            // fall back to IsEnabled. The editability rule now depends
            // on PercentageIsFixed, so the checkerboard combo is
            // refreshed separately below.
            foreach (var combo in AllComboBoxes())
            {
                combo.IsEnabled = editing;
            }

            foreach (var toggle in AllToggleSwitches())
            {
                toggle.IsEnabled = editing;
            }

            // ForcedPercentCombo is not in AllComboBoxes. Its state depends on both the new mode
            // and the fixed-percentage switch, so it is set here after the loops.
            UpdateForcedPercentEnabled();

            // Help stays visible in both modes, while Edit, Revert and Close trade places with OK
            // and Cancel.
            if (editing)
            {
                EditButton.Visibility = Visibility.Collapsed;
                RevertButton.Visibility = Visibility.Collapsed;
                CloseButton.Visibility = Visibility.Collapsed;
                HelpButton.Visibility = Visibility.Visible;
                OkButton.Visibility = Visibility.Visible;
                CancelButton.Visibility = Visibility.Visible;
            }
            else
            {
                EditButton.Visibility = Visibility.Visible;
                RevertButton.Visibility = Visibility.Visible;
                HelpButton.Visibility = Visibility.Visible;
                CloseButton.Visibility = Visibility.Visible;
                OkButton.Visibility = Visibility.Collapsed;
                CancelButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// SetEditing locks and unlocks only the boxes listed here. A text box added to the form
        /// but not listed would stay editable in read-only mode.
        /// </summary>
        private IEnumerable<TextBox> AllTextBoxes()
        {
            yield return NameBox;
            yield return ModelNameBox;
            yield return FamilyBox;
            yield return JackpotBox;
            yield return SoundRomBox;
            yield return ElcIdBox;
            yield return BuildStampBox;
            yield return CatalogueIdBox;
            yield return StepsPerRevolutionBox;
            yield return HomeWindowStepsBox;
            yield return ReelRenderSymbolOffsetBox;
            yield return HopperFloatCoinsBox;
            yield return BankUnitTenPBox;
            yield return PayoutSlideUnitTenPBox;
            yield return CoinLockoutCreditCellBox;
            yield return CoinLockoutMaxCreditBox;

            yield return DipLabel0Box;
            yield return DipLabel1Box;
            yield return DipLabel2Box;
            yield return DipLabel3Box;
            yield return DipLabel4Box;
            yield return DipLabel5Box;
            yield return DipLabel6Box;
            yield return DipLabel7Box;

            yield return LampHold1PortBox;
            yield return LampHold1BitBox;
            yield return LampHold2PortBox;
            yield return LampHold2BitBox;
            yield return LampHold3PortBox;
            yield return LampHold3BitBox;
            yield return LampCollectPortBox;
            yield return LampCollectBitBox;
            yield return LampCancelPortBox;
            yield return LampCancelBitBox;
            yield return LampStartPortBox;
            yield return LampStartBitBox;
            yield return LampAutoPortBox;
            yield return LampAutoBitBox;
            yield return LampNudges3PortBox;
            yield return LampNudges3BitBox;
            yield return LampNudges2PortBox;
            yield return LampNudges2BitBox;
            yield return LampNudges1PortBox;
            yield return LampNudges1BitBox;
            yield return LampBankCollectPortBox;
            yield return LampBankCollectBitBox;
            yield return LampInsertCoinPortBox;
            yield return LampInsertCoinBitBox;

            yield return CoinTenPPortBox;
            yield return CoinTenPBitMaskBox;
            yield return CoinTwentyPPortBox;
            yield return CoinTwentyPBitMaskBox;
            yield return CoinFiftyPPortBox;
            yield return CoinFiftyPBitMaskBox;
            yield return CoinOnePoundPortBox;
            yield return CoinOnePoundBitMaskBox;
            yield return CoinTwentyPTokenPortBox;
            yield return CoinTwentyPTokenBitMaskBox;

            yield return CashAuditMeterBaseBox;
            yield return CoilPhase0Box;
            yield return CoilPhase1Box;
            yield return CoilPhase2Box;
            yield return CoilPhase3Box;
            yield return CoilPhase4Box;
            yield return CoilPhase5Box;
            yield return CoilPhase6Box;
            yield return CoilPhase7Box;

            yield return AuditCashInBox;
            yield return AuditCashOutBox;
            yield return AuditTokensInBox;
            yield return AuditTokensOutBox;
            yield return AuditRefillsBox;
            yield return PriceCreditCellBox;
            yield return FlatTopPriceTableBox;
            yield return HopperLevelCellBox;

            yield return GeorgeSpinTriggerBox;
            yield return GeorgeHoldsOfferedBox;
            yield return GeorgeHoldsOfferedValueBox;
            yield return GeorgeBankBox;
            yield return GeorgeBankDisplayCellBox;
            yield return GeorgeCreditLoBox;
            yield return GeorgeCreditHiBox;
            yield return GeorgeWinLineBox;
            yield return GeorgeWinLineNoWinBox;
            yield return GeorgeNudgeStateBox;
            yield return GeorgeNudgesRemainingBox;
            yield return GeorgeHoldNudgeReelMaskBox;
            yield return GeorgeLastDisplayedBox;
            yield return GeorgeAutoplayFlagBox;
            yield return GeorgeNudgeTakeCellBox;
            yield return GeorgeNudgeTakeValueBox;
            yield return GeorgeHoldPromptCellBox;
        }

        /// <summary>
        /// ForcedPercentCombo is not listed here because UpdateForcedPercentEnabled controls it.
        /// </summary>
        private IEnumerable<ComboBox> AllComboBoxes()
        {
            yield return CabinetBox;
            yield return SecPolicyBox;
        }

        /// <summary>
        /// The same rule applies to switches: a switch not listed here is never locked or unlocked
        /// by SetEditing.
        /// </summary>
        private IEnumerable<ToggleSwitch> AllToggleSwitches()
        {
            yield return RunsInSellarenSwitch;
            yield return PercentageFixedSwitch;
            yield return ReelsRehomeAtBootSwitch;
            yield return RestoreReelsToHomeAtBootSwitch;
            yield return MultiStepCoilDecodeSwitch;
            yield return CoinLockoutEnabledSwitch;
            yield return SynthesiseCashMetersSwitch;
            yield return HasDataPakSwitch;
            yield return SecResetDrainsReceiverSwitch;
            yield return MatrixSenseIdleLowPort6Bit5Switch;
            yield return IssC331DipWiringSwitch;
            yield return IssA983KeyWiringSwitch;
            yield return AutoPayoutDipSwitch;
            yield return CasinoGameEnableLowSwitch;
            yield return CasinoGameEnableOnCoinSwitch;
            yield return Issa933CompensatorBatteryWipeSwitch;

            yield return GeorgeHoldsOfferedIsNonZeroCountSwitch;
            yield return GeorgeBankIs16BitSwitch;
            yield return GeorgeWinFromSymbolsSwitch;
            yield return GeorgeConfirmHoldsViaReelMaskSwitch;
            yield return GeorgeNudgeOfferFromLampSwitch;
            yield return GeorgeHoldOfferFromLampSwitch;
            yield return GeorgeNudgesViaLampOnlySwitch;
            yield return GeorgeMachineAutoHoldsNoHoldOfferSwitch;
            yield return GeorgeDeclineHoldsWithCancelSwitch;
        }

        /// <summary>
        /// Closes any earlier status or error message before the inputs are unlocked.
        /// </summary>
        private void OnEditClick(object sender, RoutedEventArgs e)
        {
            StatusInfoBar.IsOpen = false;
            SetEditing(true);
        }

        /// <summary>
        /// Throws away the edits by refilling the form from _loadedProfile, which only a successful
        /// save or revert changes.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Populate();
            SetEditing(false);
            StatusInfoBar.IsOpen = false;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Reuses the open help window if there is one; otherwise it creates one and raises it.
        /// </summary>
        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            if (_helpWindow is null)
            {
                _helpWindow = new HelpWindow("rom-profile-editor", null);
                // Clearing the field when the window closes lets the next click build a new window
                // instead of activating a closed one.
                _helpWindow.Closed += (_, _) => _helpWindow = null;
            }

            SellarenWindowChrome.ActivateAndRaise(_helpWindow);
        }

        /// <summary>
        /// Handles the switch's toggle event and keeps the combo usable only while the percentage
        /// is fixed and the form is being edited.
        /// </summary>
        private void OnPercentageFixedToggled(object sender, RoutedEventArgs e)
        {
            UpdateForcedPercentEnabled();
        }

        private void UpdateForcedPercentEnabled()
        {
            // For example, editing with the switch off disables the combo, and read-only mode with
            // the switch on also disables it.
            ForcedPercentCombo.IsEnabled = _editing && PercentageFixedSwitch.IsOn;
        }

        /// <summary>
        /// Steps run in this order: resolve the SHA, validate, then write. Each failure shows an
        /// error and leaves the form in edit mode with the user's text intact.
        /// </summary>
        private async void OnOkClick(object sender, RoutedEventArgs e)
        {
            string sha = ResolveSha();
            if (string.IsNullOrEmpty(sha))
            {
                ShowError("Profile has no ROM SHA - cannot save.");
                return;
            }

            if (!TryBuildProfile(out var edited, out string error))
            {
                ShowError($"Could not validate the profile: {error}");
                return;
            }

            // When the writer returns false, _loadedProfile is unchanged, so Cancel still restores
            // the last saved values.
            if (!RomProfileWriter.SaveProfile(_bundlePath, edited, sha))
            {
                ShowError("Could not save the profile (the bundle may be read-only).");
                return;
            }

            // The baseline moves only after a successful write, so a later Cancel or save starts
            // from the saved profile. The form is not refilled because it already shows the values
            // just typed.
            _loadedProfile = edited;
            SetEditing(false);
            ShowStatus("Profile saved");

            // The dialog is given this window's XamlRoot, which a WinUI ContentDialog needs before
            // it can be shown.
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Reload machine?",
                Content = "The profile was saved. Most settings only take effect " +
                          "when the machine reloads. Reload now?",
                PrimaryButtonText = "Reload",
                CloseButtonText = "Later"
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                ReloadRequested?.Invoke();
            }
        }

        /// <summary>
        /// Asks for confirmation first; any answer other than Revert returns before anything is
        /// read or written.
        /// </summary>
        private async void OnRevertClick(object sender, RoutedEventArgs e)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Revert to default?",
                Content = "This will replace the current profile with the as-shipped " +
                          "snapshot. Any edits since the first save will be lost.",
                PrimaryButtonText = "Revert",
                CloseButtonText = "Cancel"
            };

            var confirmResult = await confirm.ShowAsync();
            if (confirmResult != ContentDialogResult.Primary)
            {
                return;
            }

            string sha = ResolveSha();
            // A null SHA is passed on as an empty string. A null result means no snapshot was
            // found, and in that case nothing else changes.
            var reverted = RomProfileWriter.RevertProfile(_bundlePath, sha ?? "");
            if (reverted is null)
            {
                ShowError("Could not revert the profile (no snapshot found).");
                return;
            }

            // Unlike a save, a revert refills the form, because the controls still show the old
            // values.
            _loadedProfile = reverted;
            Populate();
            SetEditing(false);
            ShowStatus("Profile reverted to default");

            var reloadDialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Reload machine?",
                Content = "The profile was reverted. Most settings only take effect " +
                          "when the machine reloads. Reload now?",
                PrimaryButtonText = "Reload",
                CloseButtonText = "Later"
            };

            var result = await reloadDialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                ReloadRequested?.Invoke();
            }
        }

        /// <summary>
        /// Prefers the host's SHA and falls back to the loaded profile's declared SHA, the same
        /// rule as the subtitle in Populate.
        /// </summary>
        private string ResolveSha()
        {
            string sha = _host.RomSha;
            if (string.IsNullOrEmpty(sha))
            {
                sha = _loadedProfile.DeclaredRomSha256;
            }

            return sha;
        }

        /// <summary>
        /// Builds a <see cref="RomProfile"/> from the form fields,
        /// preserving every value the editor neither displays nor
        /// edits by starting from the currently loaded profile and
        /// overriding the edited properties.
        /// </summary>
        private bool TryBuildProfile([NotNullWhen(true)] out RomProfile edited, out string error)
        {
            // One list collects every field's message so a single pass checks all fields, but only
            // the first message is shown to the user.
            var errors = new List<string>();
            RomProfile source = _loadedProfile;

            // Name is the only text field that must not be blank. The other text fields are saved
            // as trimmed strings, which may be empty.
            string name = NameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                errors.Add("Name is required.");
            }

            if (!TryParseEnum(CabinetBox, out Cabinet cabinet, "Cabinet", errors))
            {
                cabinet = source.Cabinet;
            }

            if (!TryParseEnum(SecPolicyBox, out SecPolicy secPolicy, "Handshake policy", errors))
            {
                secPolicy = source.Sec;
            }

            // Every numeric box follows the same pattern: on a failed parse a message is added and
            // the loaded value is put in its place.
            if (!TryParseInt(StepsPerRevolutionBox.Text, out int stepsPerRevolution, "Steps per revolution", errors))
            {
                stepsPerRevolution = source.StepsPerRevolution;
            }

            if (!TryParseInt(HomeWindowStepsBox.Text, out int homeWindowSteps, "Home window steps", errors))
            {
                homeWindowSteps = source.HomeWindowSteps;
            }

            if (!TryParseDouble(ReelRenderSymbolOffsetBox.Text, out double renderOffset, "Render symbol offset", errors))
            {
                renderOffset = source.ReelRenderSymbolOffset;
            }

            if (!TryParseInt(HopperFloatCoinsBox.Text, out int hopperFloat, "Hopper float coins", errors))
            {
                hopperFloat = source.HopperFloatCoins;
            }

            if (!TryParseInt(BankUnitTenPBox.Text, out int bankUnit, "Bank unit", errors))
            {
                bankUnit = source.BankUnitTenP;
            }

            if (!TryParseInt(PayoutSlideUnitTenPBox.Text, out int slideUnit, "Payout slide unit", errors))
            {
                slideUnit = source.PayoutSlideUnitTenP;
            }

            // Null unless the switch is on. With it on, the credit cell (hex) and the max credit
            // (non-negative decimal) must both parse; for example, "0x40" and "5" give
            // CoinLockoutPlan(0x40, 5).
            CoinLockoutPlan coinLockout = null;
            if (CoinLockoutEnabledSwitch.IsOn)
            {
                if (!TryParseHexUShort(CoinLockoutCreditCellBox.Text, out ushort lockoutCell, "Coin lockout credit cell", errors))
                {
                    coinLockout = source.CoinLockout;
                }
                else if (!TryParseInt(CoinLockoutMaxCreditBox.Text, out int maxCredit, "Coin lockout max credit", errors))
                {
                    coinLockout = source.CoinLockout;
                }
                else
                {
                    coinLockout = new CoinLockoutPlan(lockoutCell, maxCredit);
                }
            }

            // Always eight entries in box order, with blank boxes kept as empty strings.
            var dipLabels = new List<string>(8);
            for (int i = 0; i < 8; i++)
            {
                dipLabels.Add(DipLabelBox(i).Text.Trim());
            }

            // Both builders add their messages to the same list, so any lamp or coin error blocks
            // the save.
            var lamps = BuildLampMap(errors);
            var coins = BuildCoinLoom(errors);

            // Parsed as a full int rather than four digits, so "0x10000" is accepted as 65536.
            if (!TryParseHexInt(CashAuditMeterBaseBox.Text, out int cashAuditMeterBase, "Cash audit meter base", errors))
            {
                cashAuditMeterBase = source.CashAuditMeterBase;
            }

            // Exactly eight bytes, each a hex byte with an optional prefix; for example, "0x3"
            // gives 3 and "A" gives 10.
            var coilPhases = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                if (!TryParseHexByte(CoilPhaseBox(i).Text, out byte b, $"Coil phase {i + 1}", errors))
                {
                    b = i < source.CoilPhaseSequence.Length ? source.CoilPhaseSequence[i] : (byte)0x00;
                }

                coilPhases[i] = b;
            }

            // Blank, negative or unparsable text becomes null here and adds no message, so such
            // input clears the index instead of blocking the save.
            var auditMeters = new AuditMeterMap
            {
                CashInIndex = TryParseNullableInt(AuditCashInBox.Text),
                CashOutIndex = TryParseNullableInt(AuditCashOutBox.Text),
                TokensInIndex = TryParseNullableInt(AuditTokensInBox.Text),
                TokensOutIndex = TryParseNullableInt(AuditTokensOutBox.Text),
                RefillsIndex = TryParseNullableInt(AuditRefillsBox.Text),
            };

            // The same quiet rule applies to the optional hex cells: blank or unparsable text
            // saves null.
            int? priceCreditCell = TryParseNullableHexInt(PriceCreditCellBox.Text);
            int? flatTopPriceTable = TryParseNullableHexInt(FlatTopPriceTableBox.Text);
            int? hopperLevelCell = TryParseNullableHexInt(HopperLevelCellBox.Text);
            // The fixed-percentage switch reaches the profile only through this value. Off gives
            // null; on gives the selected index, and a SelectedIndex of -1 (nothing selected) is
            // clamped to 0.
            int? forcedPct = PercentageFixedSwitch.IsOn
                ? Math.Max(0, ForcedPercentCombo.SelectedIndex)
                : null;
            // Runs last, so its errors.Count check also sees every earlier error, and it returns
            // null in that case. The next check therefore fails on either condition.
            var george = BuildGeorgeRamMap(errors);

            if (errors.Count > 0 || george is null)
            {
                edited = null;
                // When several fields are bad, the message names only the first one added, in the
                // order the fields are parsed.
                error = errors.Count > 0 ? errors[0] : "Invalid George RAM map.";
                return false;
            }

            // The with-copy keeps every property the form does not show. Dip changes only its
            // forced index, and its other values come from the loaded profile.
            edited = source
            with
            {
                Name = name,
                ModelName = ModelNameBox.Text.Trim(),
                Family = FamilyBox.Text.Trim(),
                Jackpot = JackpotBox.Text.Trim(),
                Cabinet = cabinet,
                SoundRom = string.IsNullOrEmpty(SoundRomBox.Text.Trim()) ? null : SoundRomBox.Text.Trim(),
                ElcId = ElcIdBox.Text.Trim(),
                BuildStamp = BuildStampBox.Text.Trim(),
                RunsInSellaren = RunsInSellarenSwitch.IsOn,
                CatalogueId = CatalogueIdBox.Text.Trim(),
                StepsPerRevolution = stepsPerRevolution,
                HomeWindowSteps = homeWindowSteps,
                ReelRenderSymbolOffset = renderOffset,
                ReelsRehomeAtBoot = ReelsRehomeAtBootSwitch.IsOn,
                RestoreReelsToHomeAtBoot = RestoreReelsToHomeAtBootSwitch.IsOn,
                MultiStepCoilDecode = MultiStepCoilDecodeSwitch.IsOn,
                HopperFloatCoins = hopperFloat,
                BankUnitTenP = bankUnit,
                PayoutSlideUnitTenP = slideUnit,
                CoinLockout = coinLockout,
                SynthesiseCashMeters = SynthesiseCashMetersSwitch.IsOn,
                DipLabels = dipLabels,
                Dip = source.Dip.WithForcedPercentIndex(forcedPct),
                Lamps = lamps,
                Coins = coins with
                {
                    // The loom editor never overwrites the unused
                    // ROM-only coin slots; carry them straight
                    // through from the loaded profile.
                    TwoPence = source.Coins.TwoPence,
                    FivePence = source.Coins.FivePence,
                    TwoPounds = source.Coins.TwoPounds,
                    FiftyPenceToken = source.Coins.FiftyPenceToken,
                    OnePoundToken = source.Coins.OnePoundToken,
                },
                Sec = secPolicy,
                HasDataPak = HasDataPakSwitch.IsOn,
                SecResetDrainsReceiver = SecResetDrainsReceiverSwitch.IsOn,
                MatrixSenseIdleLowPort6Bit5 = MatrixSenseIdleLowPort6Bit5Switch.IsOn,
                IssC331DipWiring = IssC331DipWiringSwitch.IsOn,
                IssA983KeyWiring = IssA983KeyWiringSwitch.IsOn,
                AutoPayoutDip = AutoPayoutDipSwitch.IsOn,
                CasinoGameEnableLow = CasinoGameEnableLowSwitch.IsOn,
                CasinoGameEnableOnCoin = CasinoGameEnableOnCoinSwitch.IsOn,
                Issa933CompensatorBatteryWipe = Issa933CompensatorBatteryWipeSwitch.IsOn,
                CoilPhaseSequence = coilPhases,
                CashAuditMeterBase = cashAuditMeterBase,
                AuditMeters = auditMeters,
                PriceCreditCell = priceCreditCell,
                FlatTopPriceTable = flatTopPriceTable,
                HopperLevelCell = hopperLevelCell,
                GeorgeCells = george
            };

            error = null;
            return true;
        }

        private LampMap BuildLampMap(List<string> errors)
        {
            _ = _loadedProfile.Lamps;
            return new LampMap
            {
                Hold1 = ParseLampAddress(LampHold1PortBox, LampHold1BitBox, "Hold 1", errors),
                Hold2 = ParseLampAddress(LampHold2PortBox, LampHold2BitBox, "Hold 2", errors),
                Hold3 = ParseLampAddress(LampHold3PortBox, LampHold3BitBox, "Hold 3", errors),
                Collect = ParseLampAddress(LampCollectPortBox, LampCollectBitBox, "Collect", errors),
                Cancel = ParseNullableLampAddress(LampCancelPortBox, LampCancelBitBox, "Cancel", errors),
                Start = ParseLampAddress(LampStartPortBox, LampStartBitBox, "Start", errors),
                Auto = ParseLampAddress(LampAutoPortBox, LampAutoBitBox, "Auto", errors),
                NudgesRemaining3 = ParseLampAddress(LampNudges3PortBox, LampNudges3BitBox, "Nudges 3", errors),
                NudgesRemaining2 = ParseLampAddress(LampNudges2PortBox, LampNudges2BitBox, "Nudges 2", errors),
                NudgesRemaining1 = ParseLampAddress(LampNudges1PortBox, LampNudges1BitBox, "Nudges 1", errors),
                BankCollect = ParseNullableLampAddress(LampBankCollectPortBox, LampBankCollectBitBox, "Bank collect", errors),
                InsertCoin = ParseNullableLampAddress(LampInsertCoinPortBox, LampInsertCoinBitBox, "Insert coin", errors)
            };
        }

        /// <summary>
        /// Port and bit must both be non-negative decimal numbers. The || stops at the first
        /// failure, so a bad port hides any problem with the bit. A bit outside 0-7 adds an error
        /// but the address is still returned, and that error keeps it from being saved.
        /// </summary>
        private static LampAddress ParseLampAddress(TextBox portBox, TextBox bitBox, string label, List<string> errors)
        {
            if (!TryParseInt(portBox.Text, out int port, $"{label} port", errors) ||
                !TryParseInt(bitBox.Text, out int bit, $"{label} bit", errors))
            {
                // A placeholder returned after a parse failure; the message already added blocks
                // the save.
                return new LampAddress(0, 0);
            }

            if (bit < 0 || bit > 7)
            {
                errors.Add($"{label} bit must be 0-7.");
            }

            return new LampAddress(port, bit);
        }

        /// <summary>
        /// Both boxes blank means the lamp is absent and gives null. Only one blank is an error:
        /// for example, port "3" with an empty bit gives "Cancel needs both port and bit, or both
        /// blank."
        /// </summary>
        private static LampAddress? ParseNullableLampAddress(TextBox portBox, TextBox bitBox, string label, List<string> errors)
        {
            string portText = portBox.Text.Trim();
            string bitText = bitBox.Text.Trim();

            if (string.IsNullOrEmpty(portText) && string.IsNullOrEmpty(bitText))
            {
                return null;
            }

            if (string.IsNullOrEmpty(portText) || string.IsNullOrEmpty(bitText))
            {
                errors.Add($"{label} needs both port and bit, or both blank.");
                return null;
            }

            if (!TryParseInt(portText, out int port, $"{label} port", errors) ||
                !TryParseInt(bitText, out int bit, $"{label} bit", errors))
            {
                return null;
            }

            if (bit < 0 || bit > 7)
            {
                errors.Add($"{label} bit must be 0-7.");
            }

            return new LampAddress(port, bit);
        }

        /// <summary>
        /// Builds only five coin slots; TryBuildProfile copies the remaining slots from the loaded
        /// profile.
        /// </summary>
        private CoinLoom BuildCoinLoom(List<string> errors)
        {
            return new CoinLoom
            {
                TenPence = ParseCoinLine(CoinTenPPortBox, CoinTenPBitMaskBox, "10p", errors),
                TwentyPence = ParseCoinLine(CoinTwentyPPortBox, CoinTwentyPBitMaskBox, "20p", errors),
                FiftyPence = ParseCoinLine(CoinFiftyPPortBox, CoinFiftyPBitMaskBox, "50p", errors),
                OnePound = ParseCoinLine(CoinOnePoundPortBox, CoinOnePoundBitMaskBox, "£1", errors),
                TwentyPenceToken = ParseCoinLine(CoinTwentyPTokenPortBox, CoinTwentyPTokenBitMaskBox, "20p token", errors),
            };
        }

        /// <summary>
        /// The port is decimal and the mask is a hex byte, so "2" and "0x40" give CoinLine(2,
        /// 0x40), while a mask of "100" fails because it does not fit in a byte. Both blank gives
        /// null, and only one blank is an error.
        /// </summary>
        private static CoinLine? ParseCoinLine(TextBox portBox, TextBox bitMaskBox, string label, List<string> errors)
        {
            string portText = portBox.Text.Trim();
            string bitText = bitMaskBox.Text.Trim();

            if (string.IsNullOrEmpty(portText) && string.IsNullOrEmpty(bitText))
            {
                return null;
            }

            if (string.IsNullOrEmpty(portText) || string.IsNullOrEmpty(bitText))
            {
                errors.Add($"{label} coin line needs both port and bit mask, or both blank.");
                return null;
            }

            if (!TryParseInt(portText, out int port, $"{label} port", errors) ||
                !TryParseHexByte(bitText, out byte mask, $"{label} bit mask", errors))
            {
                return null;
            }

            return new CoinLine(port, mask);
        }

        /// <summary>
        /// Uses the same parse-or-keep pattern as TryBuildProfile. Any message in the shared list,
        /// including ones added earlier by other sections, makes this method return null.
        /// </summary>
        private GeorgeRamMap BuildGeorgeRamMap(List<string> errors)
        {
            GeorgeRamMap source = _loadedProfile.GeorgeCells;

            if (!TryParseHexUShort(GeorgeSpinTriggerBox.Text, out ushort spinTrigger, "Spin trigger", errors))
            {
                spinTrigger = source.SpinTrigger;
            }

            if (!TryParseHexUShort(GeorgeHoldsOfferedBox.Text, out ushort holdsOffered, "Holds offered", errors))
            {
                holdsOffered = source.HoldsOffered;
            }

            if (!TryParseHexByte(GeorgeHoldsOfferedValueBox.Text, out byte holdsOfferedValue, "Holds offered value", errors))
            {
                holdsOfferedValue = source.HoldsOfferedValue;
            }

            if (!TryParseHexUShort(GeorgeBankBox.Text, out ushort bank, "Bank", errors))
            {
                bank = source.Bank;
            }

            if (!TryParseHexUShort(GeorgeCreditLoBox.Text, out ushort creditLo, "Credit low", errors))
            {
                creditLo = source.CreditLo;
            }

            if (!TryParseHexUShort(GeorgeCreditHiBox.Text, out ushort creditHi, "Credit high", errors))
            {
                creditHi = source.CreditHi;
            }

            if (!TryParseHexUShort(GeorgeWinLineBox.Text, out ushort winLine, "Win line", errors))
            {
                winLine = source.WinLine;
            }

            if (!TryParseHexByte(GeorgeWinLineNoWinBox.Text, out byte winLineNoWin, "Win line no-win", errors))
            {
                winLineNoWin = source.WinLineNoWin;
            }

            if (!TryParseHexUShort(GeorgeNudgeStateBox.Text, out ushort nudgeState, "Nudge state", errors))
            {
                nudgeState = source.NudgeState;
            }

            if (!TryParseHexUShort(GeorgeNudgesRemainingBox.Text, out ushort nudgesRemaining, "Nudges remaining", errors))
            {
                nudgesRemaining = source.NudgesRemaining;
            }

            if (!TryParseHexUShort(GeorgeHoldNudgeReelMaskBox.Text, out ushort holdNudgeReelMask, "Hold/nudge reel mask", errors))
            {
                holdNudgeReelMask = source.HoldNudgeReelMask;
            }

            if (!TryParseHexUShort(GeorgeLastDisplayedBox.Text, out ushort lastDisplayed, "Last displayed", errors))
            {
                lastDisplayed = source.LastDisplayed;
            }

            if (!TryParseHexUShort(GeorgeAutoplayFlagBox.Text, out ushort autoplayFlag, "Autoplay flag", errors))
            {
                autoplayFlag = source.AutoplayFlag;
            }

            if (!TryParseHexByte(GeorgeNudgeTakeValueBox.Text, out byte nudgeTakeValue, "Nudge take value", errors))
            {
                nudgeTakeValue = source.NudgeTakeValue;
            }

            // Optional cells are parsed quietly: blank or invalid text becomes null with no
            // message.
            ushort? bankDisplay = TryParseNullableHexUShort(GeorgeBankDisplayCellBox.Text);
            ushort? nudgeTakeCell = TryParseNullableHexUShort(GeorgeNudgeTakeCellBox.Text);
            ushort? holdPromptCell = TryParseNullableHexUShort(GeorgeHoldPromptCellBox.Text);

            // Checks the whole shared list, not only the messages added in this method.
            if (errors.Count > 0)
            {
                return null;
            }

            // The with-copy keeps any members of the loaded map that have no control on the form.
            return source with
            {
                SpinTrigger = spinTrigger,
                HoldsOffered = holdsOffered,
                HoldsOfferedValue = holdsOfferedValue,
                HoldsOfferedIsNonZeroCount = GeorgeHoldsOfferedIsNonZeroCountSwitch.IsOn,
                Bank = bank,
                BankIs16Bit = GeorgeBankIs16BitSwitch.IsOn,
                BankDisplayCell = bankDisplay,
                CreditLo = creditLo,
                CreditHi = creditHi,
                WinLine = winLine,
                WinLineNoWin = winLineNoWin,
                WinFromSymbols = GeorgeWinFromSymbolsSwitch.IsOn,
                NudgeState = nudgeState,
                NudgesRemaining = nudgesRemaining,
                HoldNudgeReelMask = holdNudgeReelMask,
                ConfirmHoldsViaReelMask = GeorgeConfirmHoldsViaReelMaskSwitch.IsOn,
                LastDisplayed = lastDisplayed,
                AutoplayFlag = autoplayFlag,
                NudgeOfferFromLamp = GeorgeNudgeOfferFromLampSwitch.IsOn,
                HoldOfferFromLamp = GeorgeHoldOfferFromLampSwitch.IsOn,
                NudgesViaLampOnly = GeorgeNudgesViaLampOnlySwitch.IsOn,
                NudgeTakeCell = nudgeTakeCell,
                NudgeTakeValue = nudgeTakeValue,
                MachineAutoHoldsNoHoldOffer = GeorgeMachineAutoHoldsNoHoldOfferSwitch.IsOn,
                DeclineHoldsWithCancel = GeorgeDeclineHoldsWithCancelSwitch.IsOn,
                HoldPromptCell = holdPromptCell
            };
        }

        /// <summary>
        /// Fails when nothing is selected, when the selected item is not a string, or when the name
        /// matches no enum member; in each case a labelled message is added.
        /// </summary>
        private static bool TryParseEnum<T>(ComboBox box, out T value, string label, List<string> errors)
            where T : struct, Enum
        {
            value = default;
            string text = box.SelectedItem as string;
            if (text is null || !Enum.TryParse(text, out value))
            {
                errors.Add($"{label} is not a valid value.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts invariant-culture integers with surrounding whitespace and an optional sign,
        /// then rejects negatives. For example, "12" gives 12, while "-1" and "1.5" fail.
        /// </summary>
        private static bool TryParseInt(string text, out int value, string label, List<string> errors)
        {
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0)
            {
                errors.Add($"{label} must be a non-negative integer.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Behaves like TryParseInt but quietly: blank, invalid or negative text gives null and
        /// adds no message.
        /// </summary>
        private static int? TryParseNullableInt(string text)
        {
            string trimmed = text.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return null;
            }

            return int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= 0
                ? value
                : null;
        }

        /// <summary>
        /// NumberStyles.Float with invariant culture accepts "0.5", "-1.25" and "1e-3", but not
        /// "0,5" or thousands separators. Negative values are allowed here, unlike in TryParseInt.
        /// </summary>
        private static bool TryParseDouble(string text, out double value, string label, List<string> errors)
        {
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                errors.Add($"{label} must be a valid number.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The box must not be blank. "0xFF" and "ff" both give 255, and "0x100" fails as out of
        /// byte range. HexNumber does not accept a 0x prefix, which is why NormaliseHex removes it
        /// first.
        /// </summary>
        private static bool TryParseHexByte(string text, out byte value, string label, List<string> errors)
        {
            value = 0;
            string trimmed = text.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                errors.Add($"{label} is required.");
                return false;
            }

            string stripped = NormaliseHex(trimmed);
            if (!byte.TryParse(stripped, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                errors.Add($"{label} must be a hex byte (0x00-0xFF).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Up to four hex digits: "0xFFFF" gives 65535, and "0x10000" fails with the address-range
        /// message.
        /// </summary>
        private static bool TryParseHexUShort(string text, out ushort value, string label, List<string> errors)
        {
            value = 0;
            string trimmed = text.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                errors.Add($"{label} is required.");
                return false;
            }

            string stripped = NormaliseHex(trimmed);
            if (!ushort.TryParse(stripped, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                errors.Add($"{label} must be a hex address (0x0000-0xFFFF).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Up to eight hex digits. A value with the top bit set parses as a negative int, so
        /// "FFFFFFFF" gives -1.
        /// </summary>
        private static bool TryParseHexInt(string text, out int value, string label, List<string> errors)
        {
            value = 0;
            string trimmed = text.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                errors.Add($"{label} is required.");
                return false;
            }

            string stripped = NormaliseHex(trimmed);
            if (!int.TryParse(stripped, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                errors.Add($"{label} must be a valid hex address.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null for blank or invalid text and never adds a message.
        /// </summary>
        private static ushort? TryParseNullableHexUShort(string text)
        {
            string trimmed = text.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return null;
            }

            return ushort.TryParse(NormaliseHex(trimmed), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort value)
                ? value
                : null;
        }

        /// <summary>
        /// The int version of the quiet hex parse: blank or invalid text gives null.
        /// </summary>
        private static int? TryParseNullableHexInt(string text)
        {
            string trimmed = text.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return null;
            }

            return int.TryParse(NormaliseHex(trimmed), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value)
                ? value
                : null;
        }

        /// <summary>
        /// Removes one leading 0x or 0X in any letter case, so "0X1f" becomes "1f". Only the first
        /// prefix is removed, so "0x0x1" becomes "0x1", which then fails as hex.
        /// </summary>
        private static string NormaliseHex(string text)
        {
            string s = text.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                s = s[2..];
            }

            return s;
        }

        /// <summary>
        /// Shows the message with Error severity and an "Error" title. The bar stays open until
        /// Edit, Cancel or the next message changes it.
        /// </summary>
        private void ShowError(string message)
        {
            StatusInfoBar.Severity = InfoBarSeverity.Error;
            StatusInfoBar.Title = "Error";
            StatusInfoBar.Message = message;
            StatusInfoBar.IsOpen = true;
        }

        /// <summary>
        /// Success severity with an empty title, so only the message text appears.
        /// </summary>
        private void ShowStatus(string message)
        {
            StatusInfoBar.Severity = InfoBarSeverity.Success;
            StatusInfoBar.Title = "";
            StatusInfoBar.Message = message;
            StatusInfoBar.IsOpen = true;
        }
}
