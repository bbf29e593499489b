using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from RomProfileEditorWindow.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class RomProfileEditorWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private InfoBar StatusInfoBar;
    private Button EditButton;
    private Button RevertButton;
    private Button HelpButton;
    private Button CloseButton;
    private Button OkButton;
    private Button CancelButton;
    private TextBox NameBox;
    private TextBox ModelNameBox;
    private TextBox FamilyBox;
    private TextBox JackpotBox;
    private ComboBox CabinetBox;
    private TextBox SoundRomBox;
    private TextBox ElcIdBox;
    private TextBox BuildStampBox;
    private TextBox CatalogueIdBox;
    private ToggleSwitch RunsInSellarenSwitch;
    private TextBox StepsPerRevolutionBox;
    private TextBox HomeWindowStepsBox;
    private TextBox ReelRenderSymbolOffsetBox;
    private ToggleSwitch ReelsRehomeAtBootSwitch;
    private ToggleSwitch RestoreReelsToHomeAtBootSwitch;
    private ToggleSwitch MultiStepCoilDecodeSwitch;
    private TextBox HopperFloatCoinsBox;
    private TextBox BankUnitTenPBox;
    private TextBox PayoutSlideUnitTenPBox;
    private ToggleSwitch SynthesiseCashMetersSwitch;
    private ToggleSwitch CoinLockoutEnabledSwitch;
    private TextBox CoinLockoutCreditCellBox;
    private TextBox CoinLockoutMaxCreditBox;
    private ToggleSwitch PercentageFixedSwitch;
    private ComboBox ForcedPercentCombo;
    private TextBox DipLabel0Box;
    private TextBox DipLabel1Box;
    private TextBox DipLabel2Box;
    private TextBox DipLabel3Box;
    private TextBox DipLabel4Box;
    private TextBox DipLabel5Box;
    private TextBox DipLabel6Box;
    private TextBox DipLabel7Box;
    private ComboBox SecPolicyBox;
    private ToggleSwitch HasDataPakSwitch;
    private ToggleSwitch SecResetDrainsReceiverSwitch;
    private ToggleSwitch MatrixSenseIdleLowPort6Bit5Switch;
    private ToggleSwitch IssC331DipWiringSwitch;
    private ToggleSwitch IssA983KeyWiringSwitch;
    private ToggleSwitch AutoPayoutDipSwitch;
    private ToggleSwitch CasinoGameEnableLowSwitch;
    private ToggleSwitch CasinoGameEnableOnCoinSwitch;
    private ToggleSwitch Issa933CompensatorBatteryWipeSwitch;
    private TextBox CashAuditMeterBaseBox;
    private TextBox AuditCashInBox;
    private TextBox AuditCashOutBox;
    private TextBox AuditTokensInBox;
    private TextBox AuditTokensOutBox;
    private TextBox AuditRefillsBox;
    private TextBox PriceCreditCellBox;
    private TextBox FlatTopPriceTableBox;
    private TextBox HopperLevelCellBox;
    private TextBox GeorgeSpinTriggerBox;
    private TextBox GeorgeHoldsOfferedBox;
    private TextBox GeorgeHoldsOfferedValueBox;
    private ToggleSwitch GeorgeHoldsOfferedIsNonZeroCountSwitch;
    private TextBox GeorgeBankBox;
    private ToggleSwitch GeorgeBankIs16BitSwitch;
    private TextBox GeorgeBankDisplayCellBox;
    private TextBox GeorgeCreditLoBox;
    private TextBox GeorgeCreditHiBox;
    private TextBox GeorgeWinLineBox;
    private TextBox GeorgeWinLineNoWinBox;
    private ToggleSwitch GeorgeWinFromSymbolsSwitch;
    private TextBox GeorgeNudgeStateBox;
    private TextBox GeorgeNudgesRemainingBox;
    private TextBox GeorgeHoldNudgeReelMaskBox;
    private ToggleSwitch GeorgeConfirmHoldsViaReelMaskSwitch;
    private TextBox GeorgeLastDisplayedBox;
    private TextBox GeorgeAutoplayFlagBox;
    private ToggleSwitch GeorgeNudgeOfferFromLampSwitch;
    private ToggleSwitch GeorgeHoldOfferFromLampSwitch;
    private ToggleSwitch GeorgeNudgesViaLampOnlySwitch;
    private TextBox GeorgeNudgeTakeCellBox;
    private TextBox GeorgeNudgeTakeValueBox;
    private ToggleSwitch GeorgeMachineAutoHoldsNoHoldOfferSwitch;
    private ToggleSwitch GeorgeDeclineHoldsWithCancelSwitch;
    private TextBox GeorgeHoldPromptCellBox;
    private TextBox CoilPhase0Box;
    private TextBox CoilPhase1Box;
    private TextBox CoilPhase2Box;
    private TextBox CoilPhase3Box;
    private TextBox CoilPhase4Box;
    private TextBox CoilPhase5Box;
    private TextBox CoilPhase6Box;
    private TextBox CoilPhase7Box;
    private TextBox CoinTwentyPTokenPortBox;
    private TextBox CoinTwentyPTokenBitMaskBox;
    private TextBox CoinOnePoundPortBox;
    private TextBox CoinOnePoundBitMaskBox;
    private TextBox CoinFiftyPPortBox;
    private TextBox CoinFiftyPBitMaskBox;
    private TextBox CoinTwentyPPortBox;
    private TextBox CoinTwentyPBitMaskBox;
    private TextBox CoinTenPPortBox;
    private TextBox CoinTenPBitMaskBox;
    private TextBox LampInsertCoinPortBox;
    private TextBox LampInsertCoinBitBox;
    private TextBox LampBankCollectPortBox;
    private TextBox LampBankCollectBitBox;
    private TextBox LampNudges1PortBox;
    private TextBox LampNudges1BitBox;
    private TextBox LampNudges2PortBox;
    private TextBox LampNudges2BitBox;
    private TextBox LampNudges3PortBox;
    private TextBox LampNudges3BitBox;
    private TextBox LampAutoPortBox;
    private TextBox LampAutoBitBox;
    private TextBox LampStartPortBox;
    private TextBox LampStartBitBox;
    private TextBox LampCancelPortBox;
    private TextBox LampCancelBitBox;
    private TextBox LampCollectPortBox;
    private TextBox LampCollectBitBox;
    private TextBox LampHold3PortBox;
    private TextBox LampHold3BitBox;
    private TextBox LampHold2PortBox;
    private TextBox LampHold2BitBox;
    private TextBox LampHold1PortBox;
    private TextBox LampHold1BitBox;
    private TextBlock ProfileSubtitle;

    private bool _contentLoaded;

    /// <summary>Loads RomProfileEditorWindow.xaml into this window once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///RomProfileEditorWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            StatusInfoBar = target.As<InfoBar>();
            break;
        case 3:
            EditButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.EditButton)).Click += this.OnEditClick;
            break;
        case 4:
            RevertButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.RevertButton)).Click += this.OnRevertClick;
            break;
        case 5:
            HelpButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.HelpButton)).Click += this.OnHelpClick;
            break;
        case 6:
            CloseButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.CloseButton)).Click += this.OnCloseClick;
            break;
        case 7:
            OkButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.OkButton)).Click += this.OnOkClick;
            break;
        case 8:
            CancelButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.CancelButton)).Click += this.OnCancelClick;
            break;
        case 9:
            NameBox = target.As<TextBox>();
            break;
        case 10:
            ModelNameBox = target.As<TextBox>();
            break;
        case 11:
            FamilyBox = target.As<TextBox>();
            break;
        case 12:
            JackpotBox = target.As<TextBox>();
            break;
        case 13:
            CabinetBox = target.As<ComboBox>();
            break;
        case 14:
            SoundRomBox = target.As<TextBox>();
            break;
        case 15:
            ElcIdBox = target.As<TextBox>();
            break;
        case 16:
            BuildStampBox = target.As<TextBox>();
            break;
        case 17:
            CatalogueIdBox = target.As<TextBox>();
            break;
        case 18:
            RunsInSellarenSwitch = target.As<ToggleSwitch>();
            break;
        case 19:
            StepsPerRevolutionBox = target.As<TextBox>();
            break;
        case 20:
            HomeWindowStepsBox = target.As<TextBox>();
            break;
        case 21:
            ReelRenderSymbolOffsetBox = target.As<TextBox>();
            break;
        case 22:
            ReelsRehomeAtBootSwitch = target.As<ToggleSwitch>();
            break;
        case 23:
            RestoreReelsToHomeAtBootSwitch = target.As<ToggleSwitch>();
            break;
        case 24:
            MultiStepCoilDecodeSwitch = target.As<ToggleSwitch>();
            break;
        case 25:
            HopperFloatCoinsBox = target.As<TextBox>();
            break;
        case 26:
            BankUnitTenPBox = target.As<TextBox>();
            break;
        case 27:
            PayoutSlideUnitTenPBox = target.As<TextBox>();
            break;
        case 28:
            SynthesiseCashMetersSwitch = target.As<ToggleSwitch>();
            break;
        case 29:
            CoinLockoutEnabledSwitch = target.As<ToggleSwitch>();
            break;
        case 30:
            CoinLockoutCreditCellBox = target.As<TextBox>();
            break;
        case 31:
            CoinLockoutMaxCreditBox = target.As<TextBox>();
            break;
        case 32:
            PercentageFixedSwitch = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.PercentageFixedSwitch)).Toggled += this.OnPercentageFixedToggled;
            break;
        case 33:
            ForcedPercentCombo = target.As<ComboBox>();
            break;
        case 34:
            DipLabel0Box = target.As<TextBox>();
            break;
        case 35:
            DipLabel1Box = target.As<TextBox>();
            break;
        case 36:
            DipLabel2Box = target.As<TextBox>();
            break;
        case 37:
            DipLabel3Box = target.As<TextBox>();
            break;
        case 38:
            DipLabel4Box = target.As<TextBox>();
            break;
        case 39:
            DipLabel5Box = target.As<TextBox>();
            break;
        case 40:
            DipLabel6Box = target.As<TextBox>();
            break;
        case 41:
            DipLabel7Box = target.As<TextBox>();
            break;
        case 42:
            SecPolicyBox = target.As<ComboBox>();
            break;
        case 43:
            HasDataPakSwitch = target.As<ToggleSwitch>();
            break;
        case 44:
            SecResetDrainsReceiverSwitch = target.As<ToggleSwitch>();
            break;
        case 45:
            MatrixSenseIdleLowPort6Bit5Switch = target.As<ToggleSwitch>();
            break;
        case 46:
            IssC331DipWiringSwitch = target.As<ToggleSwitch>();
            break;
        case 47:
            IssA983KeyWiringSwitch = target.As<ToggleSwitch>();
            break;
        case 48:
            AutoPayoutDipSwitch = target.As<ToggleSwitch>();
            break;
        case 49:
            CasinoGameEnableLowSwitch = target.As<ToggleSwitch>();
            break;
        case 50:
            CasinoGameEnableOnCoinSwitch = target.As<ToggleSwitch>();
            break;
        case 51:
            Issa933CompensatorBatteryWipeSwitch = target.As<ToggleSwitch>();
            break;
        case 52:
            CashAuditMeterBaseBox = target.As<TextBox>();
            break;
        case 53:
            AuditCashInBox = target.As<TextBox>();
            break;
        case 54:
            AuditCashOutBox = target.As<TextBox>();
            break;
        case 55:
            AuditTokensInBox = target.As<TextBox>();
            break;
        case 56:
            AuditTokensOutBox = target.As<TextBox>();
            break;
        case 57:
            AuditRefillsBox = target.As<TextBox>();
            break;
        case 58:
            PriceCreditCellBox = target.As<TextBox>();
            break;
        case 59:
            FlatTopPriceTableBox = target.As<TextBox>();
            break;
        case 60:
            HopperLevelCellBox = target.As<TextBox>();
            break;
        case 61:
            GeorgeSpinTriggerBox = target.As<TextBox>();
            break;
        case 62:
            GeorgeHoldsOfferedBox = target.As<TextBox>();
            break;
        case 63:
            GeorgeHoldsOfferedValueBox = target.As<TextBox>();
            break;
        case 64:
            GeorgeHoldsOfferedIsNonZeroCountSwitch = target.As<ToggleSwitch>();
            break;
        case 65:
            GeorgeBankBox = target.As<TextBox>();
            break;
        case 66:
            GeorgeBankIs16BitSwitch = target.As<ToggleSwitch>();
            break;
        case 67:
            GeorgeBankDisplayCellBox = target.As<TextBox>();
            break;
        case 68:
            GeorgeCreditLoBox = target.As<TextBox>();
            break;
        case 69:
            GeorgeCreditHiBox = target.As<TextBox>();
            break;
        case 70:
            GeorgeWinLineBox = target.As<TextBox>();
            break;
        case 71:
            GeorgeWinLineNoWinBox = target.As<TextBox>();
            break;
        case 72:
            GeorgeWinFromSymbolsSwitch = target.As<ToggleSwitch>();
            break;
        case 73:
            GeorgeNudgeStateBox = target.As<TextBox>();
            break;
        case 74:
            GeorgeNudgesRemainingBox = target.As<TextBox>();
            break;
        case 75:
            GeorgeHoldNudgeReelMaskBox = target.As<TextBox>();
            break;
        case 76:
            GeorgeConfirmHoldsViaReelMaskSwitch = target.As<ToggleSwitch>();
            break;
        case 77:
            GeorgeLastDisplayedBox = target.As<TextBox>();
            break;
        case 78:
            GeorgeAutoplayFlagBox = target.As<TextBox>();
            break;
        case 79:
            GeorgeNudgeOfferFromLampSwitch = target.As<ToggleSwitch>();
            break;
        case 80:
            GeorgeHoldOfferFromLampSwitch = target.As<ToggleSwitch>();
            break;
        case 81:
            GeorgeNudgesViaLampOnlySwitch = target.As<ToggleSwitch>();
            break;
        case 82:
            GeorgeNudgeTakeCellBox = target.As<TextBox>();
            break;
        case 83:
            GeorgeNudgeTakeValueBox = target.As<TextBox>();
            break;
        case 84:
            GeorgeMachineAutoHoldsNoHoldOfferSwitch = target.As<ToggleSwitch>();
            break;
        case 85:
            GeorgeDeclineHoldsWithCancelSwitch = target.As<ToggleSwitch>();
            break;
        case 86:
            GeorgeHoldPromptCellBox = target.As<TextBox>();
            break;
        case 87:
            CoilPhase0Box = target.As<TextBox>();
            break;
        case 88:
            CoilPhase1Box = target.As<TextBox>();
            break;
        case 89:
            CoilPhase2Box = target.As<TextBox>();
            break;
        case 90:
            CoilPhase3Box = target.As<TextBox>();
            break;
        case 91:
            CoilPhase4Box = target.As<TextBox>();
            break;
        case 92:
            CoilPhase5Box = target.As<TextBox>();
            break;
        case 93:
            CoilPhase6Box = target.As<TextBox>();
            break;
        case 94:
            CoilPhase7Box = target.As<TextBox>();
            break;
        case 95:
            CoinTwentyPTokenPortBox = target.As<TextBox>();
            break;
        case 96:
            CoinTwentyPTokenBitMaskBox = target.As<TextBox>();
            break;
        case 97:
            CoinOnePoundPortBox = target.As<TextBox>();
            break;
        case 98:
            CoinOnePoundBitMaskBox = target.As<TextBox>();
            break;
        case 99:
            CoinFiftyPPortBox = target.As<TextBox>();
            break;
        case 100:
            CoinFiftyPBitMaskBox = target.As<TextBox>();
            break;
        case 101:
            CoinTwentyPPortBox = target.As<TextBox>();
            break;
        case 102:
            CoinTwentyPBitMaskBox = target.As<TextBox>();
            break;
        case 103:
            CoinTenPPortBox = target.As<TextBox>();
            break;
        case 104:
            CoinTenPBitMaskBox = target.As<TextBox>();
            break;
        case 105:
            LampInsertCoinPortBox = target.As<TextBox>();
            break;
        case 106:
            LampInsertCoinBitBox = target.As<TextBox>();
            break;
        case 107:
            LampBankCollectPortBox = target.As<TextBox>();
            break;
        case 108:
            LampBankCollectBitBox = target.As<TextBox>();
            break;
        case 109:
            LampNudges1PortBox = target.As<TextBox>();
            break;
        case 110:
            LampNudges1BitBox = target.As<TextBox>();
            break;
        case 111:
            LampNudges2PortBox = target.As<TextBox>();
            break;
        case 112:
            LampNudges2BitBox = target.As<TextBox>();
            break;
        case 113:
            LampNudges3PortBox = target.As<TextBox>();
            break;
        case 114:
            LampNudges3BitBox = target.As<TextBox>();
            break;
        case 115:
            LampAutoPortBox = target.As<TextBox>();
            break;
        case 116:
            LampAutoBitBox = target.As<TextBox>();
            break;
        case 117:
            LampStartPortBox = target.As<TextBox>();
            break;
        case 118:
            LampStartBitBox = target.As<TextBox>();
            break;
        case 119:
            LampCancelPortBox = target.As<TextBox>();
            break;
        case 120:
            LampCancelBitBox = target.As<TextBox>();
            break;
        case 121:
            LampCollectPortBox = target.As<TextBox>();
            break;
        case 122:
            LampCollectBitBox = target.As<TextBox>();
            break;
        case 123:
            LampHold3PortBox = target.As<TextBox>();
            break;
        case 124:
            LampHold3BitBox = target.As<TextBox>();
            break;
        case 125:
            LampHold2PortBox = target.As<TextBox>();
            break;
        case 126:
            LampHold2BitBox = target.As<TextBox>();
            break;
        case 127:
            LampHold1PortBox = target.As<TextBox>();
            break;
        case 128:
            LampHold1BitBox = target.As<TextBox>();
            break;
        case 129:
            ProfileSubtitle = target.As<TextBlock>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
