#pragma warning disable 1591

namespace Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo {
    internal partial class XamlTypeInfoProvider {

        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex) {
            XamlSystemBaseType xamlType = null;
            global::System.String typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];

            switch (typeIndex) {

                case 0: // Microsoft.UI.Xaml.Controls.XamlControlsResources
                    {
                        XamlUserType userType0 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                        userType0.Activator = Activate_0_XamlControlsResources;
                        userType0.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                        userType0.DictionaryAdd = MapAdd_0_XamlControlsResources;
                        userType0.AddMemberName("UseCompactResources");
                        xamlType = userType0;
                    }
                    break;

                case 1: // int
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 2: // double
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 3: // bool
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 4: // Windows.UI.Color
                    {
                        XamlUserType userType4 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userType4.StaticInitializer = StaticInitializer_4_Color;
                        userType4.AddMemberName("A");
                        userType4.AddMemberName("R");
                        userType4.AddMemberName("G");
                        userType4.AddMemberName("B");
                        xamlType = userType4;
                    }
                    break;

                case 5: // System.ValueType
                    {
                        XamlUserType userType5 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userType5.StaticInitializer = StaticInitializer_5_ValueType;
                        xamlType = userType5;
                    }
                    break;

                case 6: // System.Byte
                    {
                        XamlUserType userType6 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userType6.SetIsReturnTypeStub();
                        userType6.StaticInitializer = StaticInitializer_6_Byte;
                        xamlType = userType6;
                    }
                    break;

                case 7: // Microsoft.UI.Xaml.CornerRadius
                    {
                        XamlUserType userType7 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userType7.StaticInitializer = StaticInitializer_7_CornerRadius;
                        userType7.AddMemberName("TopLeft");
                        userType7.AddMemberName("TopRight");
                        userType7.AddMemberName("BottomRight");
                        userType7.AddMemberName("BottomLeft");
                        xamlType = userType7;
                    }
                    break;

                case 8:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 9: // Sellaren.WinUI.ModernCanvas.CreditMeterPanel
                    {
                        XamlUserType userType9 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userType9.Activator = Activate_9_CreditMeterPanel;
                        userType9.StaticInitializer = StaticInitializer_9_CreditMeterPanel;
                        userType9.AddMemberName("GlowIntensity");
                        userType9.AddMemberName("ShowCaption");
                        userType9.AddMemberName("CaptionText");
                        userType9.SetIsLocalType();
                        xamlType = userType9;
                    }
                    break;

                case 10:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 11:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 12:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 13: // Sellaren.WinUI.Controls.SplitterStrip
                    {
                        XamlUserType userType13 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        userType13.Activator = Activate_13_SplitterStrip;
                        userType13.StaticInitializer = StaticInitializer_13_SplitterStrip;
                        userType13.SetIsLocalType();
                        xamlType = userType13;
                    }
                    break;

                case 14:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 15: // Sellaren.WinUI.ModernCanvas.DiagnosticsPanel
                    {
                        XamlUserType userType15 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userType15.Activator = Activate_15_DiagnosticsPanel;
                        userType15.StaticInitializer = StaticInitializer_15_DiagnosticsPanel;
                        userType15.AddMemberName("Symbols");
                        userType15.SetIsLocalType();
                        xamlType = userType15;
                    }
                    break;

                case 16: // SymbolPlan
                    {
                        XamlUserType userType16 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userType16.SetIsReturnTypeStub();
                        userType16.StaticInitializer = StaticInitializer_16_SymbolPlan;
                        xamlType = userType16;
                    }
                    break;

                case 17: // Microsoft.UI.Xaml.Controls.Expander
                    {
                        XamlUserType userType17 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        userType17.Activator = Activate_17_Expander;
                        userType17.StaticInitializer = StaticInitializer_17_Expander;
                        userType17.AddMemberName("Header");
                        userType17.AddMemberName("ExpandDirection");
                        userType17.AddMemberName("HeaderTemplate");
                        userType17.AddMemberName("HeaderTemplateSelector");
                        userType17.AddMemberName("IsExpanded");
                        userType17.AddMemberName("TemplateSettings");
                        xamlType = userType17;
                    }
                    break;

                case 18: // Microsoft.UI.Xaml.Controls.ExpandDirection
                    {
                        XamlUserType userType18 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType18.StaticInitializer = StaticInitializer_18_ExpandDirection;
                        userType18.AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                        userType18.AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                        xamlType = userType18;
                    }
                    break;

                case 19: // System.Enum
                    {
                        XamlUserType userType19 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        userType19.StaticInitializer = StaticInitializer_19_Enum;
                        xamlType = userType19;
                    }
                    break;

                case 20: // Microsoft.UI.Xaml.HorizontalAlignment
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 21: // Microsoft.UI.Xaml.VerticalAlignment
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 22: // Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings
                    {
                        XamlUserType userType22 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userType22.SetIsReturnTypeStub();
                        userType22.StaticInitializer = StaticInitializer_22_ExpanderTemplateSettings;
                        xamlType = userType22;
                    }
                    break;

                case 23:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 24: // Sellaren.WinUI.Windows.DipSwitchesWindow
                    {
                        XamlUserType userType24 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType24.StaticInitializer = StaticInitializer_24_DipSwitchesWindow;
                        userType24.SetIsLocalType();
                        xamlType = userType24;
                    }
                    break;

                case 25:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 26: // Sellaren.WinUI.Windows.MachineInfoWindow
                    {
                        XamlUserType userType26 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType26.StaticInitializer = StaticInitializer_26_MachineInfoWindow;
                        userType26.SetIsLocalType();
                        xamlType = userType26;
                    }
                    break;

                case 27: // Sellaren.WinUI.Windows.OperatorSwitchesWindow
                    {
                        XamlUserType userType27 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType27.StaticInitializer = StaticInitializer_27_OperatorSwitchesWindow;
                        userType27.SetIsLocalType();
                        xamlType = userType27;
                    }
                    break;

                case 28: // Microsoft.UI.Xaml.Controls.InfoBar
                    {
                        XamlUserType userType28 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        userType28.Activator = Activate_28_InfoBar;
                        userType28.StaticInitializer = StaticInitializer_28_InfoBar;
                        userType28.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                        userType28.AddMemberName("Content");
                        userType28.AddMemberName("IsOpen");
                        userType28.AddMemberName("ActionButton");
                        userType28.AddMemberName("CloseButtonCommand");
                        userType28.AddMemberName("CloseButtonCommandParameter");
                        userType28.AddMemberName("CloseButtonStyle");
                        userType28.AddMemberName("ContentTemplate");
                        userType28.AddMemberName("IconSource");
                        userType28.AddMemberName("IsClosable");
                        userType28.AddMemberName("IsIconVisible");
                        userType28.AddMemberName("Message");
                        userType28.AddMemberName("Severity");
                        userType28.AddMemberName("TemplateSettings");
                        userType28.AddMemberName("Title");
                        xamlType = userType28;
                    }
                    break;

                case 29:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 30:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 31: // System.Windows.Input.ICommand
                    {
                        XamlUserType userType31 = new XamlUserType(this, typeName, userType, null);
                        userType31.SetIsReturnTypeStub();
                        userType31.StaticInitializer = StaticInitializer_31_ICommand;
                        xamlType = userType31;
                    }
                    break;

                case 32: // object
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 33:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 34: // Microsoft.UI.Xaml.Controls.InfoBarSeverity
                    {
                        XamlUserType userType34 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType34.StaticInitializer = StaticInitializer_34_InfoBarSeverity;
                        userType34.AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                        userType34.AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                        userType34.AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                        userType34.AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                        xamlType = userType34;
                    }
                    break;

                case 35: // Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings
                    {
                        XamlUserType userType35 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userType35.SetIsReturnTypeStub();
                        userType35.StaticInitializer = StaticInitializer_35_InfoBarTemplateSettings;
                        xamlType = userType35;
                    }
                    break;

                case 36: // Sellaren.WinUI.Windows.RomProfileEditorWindow
                    {
                        XamlUserType userType36 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType36.StaticInitializer = StaticInitializer_36_RomProfileEditorWindow;
                        userType36.SetIsLocalType();
                        xamlType = userType36;
                    }
                    break;

                case 37: // Sellaren.WinUI.Windows.SpoilersWindow
                    {
                        XamlUserType userType37 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType37.StaticInitializer = StaticInitializer_37_SpoilersWindow;
                        userType37.SetIsLocalType();
                        xamlType = userType37;
                    }
                    break;

                case 38: // Sellaren.WinUI.ModernCanvas.WinBankPanel
                    {
                        XamlUserType userType38 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userType38.Activator = Activate_38_WinBankPanel;
                        userType38.StaticInitializer = StaticInitializer_38_WinBankPanel;
                        userType38.AddMemberName("GlowIntensity");
                        userType38.AddMemberName("ShowCaption");
                        userType38.AddMemberName("CaptionText");
                        userType38.SetIsLocalType();
                        xamlType = userType38;
                    }
                    break;

                case 39: // Sellaren.WinUI.ModernCanvas.WinPlanPanel
                    {
                        XamlUserType userType39 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userType39.Activator = Activate_39_WinPlanPanel;
                        userType39.StaticInitializer = StaticInitializer_39_WinPlanPanel;
                        userType39.AddMemberName("Arrangement");
                        userType39.SetIsLocalType();
                        xamlType = userType39;
                    }
                    break;

                case 40: // Sellaren.WinUI.Controls.WinPlanArrangement
                    {
                        XamlUserType userType40 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType40.StaticInitializer = StaticInitializer_40_WinPlanArrangement;
                        userType40.AddEnumValue("Stack", global::Sellaren.WinUI.Controls.WinPlanArrangement.Stack);
                        userType40.AddEnumValue("Pyramid", global::Sellaren.WinUI.Controls.WinPlanArrangement.Pyramid);
                        userType40.AddEnumValue("Grid", global::Sellaren.WinUI.Controls.WinPlanArrangement.Grid);
                        userType40.SetIsLocalType();
                        xamlType = userType40;
                    }
                    break;

                case 41: // Sellaren.WinUI.ModernCanvas.CabinetView
                    {
                        XamlUserType userType41 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        userType41.Activator = Activate_41_CabinetView;
                        userType41.StaticInitializer = StaticInitializer_41_CabinetView;
                        userType41.AddMemberName("EditModeActive");
                        userType41.AddMemberName("HostCanGrow");
                        userType41.AddMemberName("KeepZoomOnDoubleTap");
                        userType41.AddMemberName("UserZoom");
                        userType41.AddMemberName("ZoomPercent");
                        userType41.AddMemberName("PixelsPerDesignUnit");
                        userType41.SetIsLocalType();
                        xamlType = userType41;
                    }
                    break;

                case 42: // System.Func`1<string>
                    {
                        XamlUserType userType42 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.MulticastDelegate"));
                        userType42.SetIsReturnTypeStub();
                        userType42.StaticInitializer = StaticInitializer_42_Func;
                        xamlType = userType42;
                    }
                    break;

                case 43: // System.MulticastDelegate
                    {
                        XamlUserType userType43 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Delegate"));
                        userType43.StaticInitializer = StaticInitializer_43_MulticastDelegate;
                        xamlType = userType43;
                    }
                    break;

                case 44: // System.Delegate
                    {
                        XamlUserType userType44 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userType44.StaticInitializer = StaticInitializer_44_Delegate;
                        xamlType = userType44;
                    }
                    break;

                case 45: // Microsoft.UI.Xaml.Controls.NavigationView
                    {
                        XamlUserType userType45 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        userType45.Activator = Activate_45_NavigationView;
                        userType45.StaticInitializer = StaticInitializer_45_NavigationView;
                        userType45.AddMemberName("PaneDisplayMode");
                        userType45.AddMemberName("IsSettingsVisible");
                        userType45.AddMemberName("IsBackButtonVisible");
                        userType45.AddMemberName("OpenPaneLength");
                        userType45.AddMemberName("AutoSuggestBox");
                        userType45.AddMemberName("MenuItems");
                        userType45.AddMemberName("AlwaysShowHeader");
                        userType45.AddMemberName("CompactModeThresholdWidth");
                        userType45.AddMemberName("CompactPaneLength");
                        userType45.AddMemberName("ContentOverlay");
                        userType45.AddMemberName("DisplayMode");
                        userType45.AddMemberName("ExpandedModeThresholdWidth");
                        userType45.AddMemberName("FooterMenuItems");
                        userType45.AddMemberName("FooterMenuItemsSource");
                        userType45.AddMemberName("Header");
                        userType45.AddMemberName("HeaderTemplate");
                        userType45.AddMemberName("IsBackEnabled");
                        userType45.AddMemberName("IsPaneOpen");
                        userType45.AddMemberName("IsPaneToggleButtonVisible");
                        userType45.AddMemberName("IsPaneVisible");
                        userType45.AddMemberName("IsTitleBarAutoPaddingEnabled");
                        userType45.AddMemberName("MenuItemContainerStyle");
                        userType45.AddMemberName("MenuItemContainerStyleSelector");
                        userType45.AddMemberName("MenuItemTemplate");
                        userType45.AddMemberName("MenuItemTemplateSelector");
                        userType45.AddMemberName("MenuItemsSource");
                        userType45.AddMemberName("OverflowLabelMode");
                        userType45.AddMemberName("PaneCustomContent");
                        userType45.AddMemberName("PaneFooter");
                        userType45.AddMemberName("PaneHeader");
                        userType45.AddMemberName("PaneTitle");
                        userType45.AddMemberName("PaneToggleButtonStyle");
                        userType45.AddMemberName("SelectedItem");
                        userType45.AddMemberName("SelectionFollowsFocus");
                        userType45.AddMemberName("SettingsItem");
                        userType45.AddMemberName("ShoulderNavigationEnabled");
                        userType45.AddMemberName("TemplateSettings");
                        xamlType = userType45;
                    }
                    break;

                case 46: // Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode
                    {
                        XamlUserType userType46 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType46.StaticInitializer = StaticInitializer_46_NavigationViewPaneDisplayMode;
                        userType46.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                        userType46.AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                        userType46.AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                        userType46.AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                        userType46.AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                        xamlType = userType46;
                    }
                    break;

                case 47: // Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible
                    {
                        XamlUserType userType47 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType47.StaticInitializer = StaticInitializer_47_NavigationViewBackButtonVisible;
                        userType47.AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                        userType47.AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                        userType47.AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                        xamlType = userType47;
                    }
                    break;

                case 48:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 49: // System.Collections.Generic.IList`1<object>
                    {
                        XamlUserType userType49 = new XamlUserType(this, typeName, userType, null);
                        userType49.SetIsReturnTypeStub();
                        userType49.StaticInitializer = StaticInitializer_49_IList;
                        userType49.CollectionAdd = VectorAdd_49_IList;
                        xamlType = userType49;
                    }
                    break;

                case 50:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 51: // Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode
                    {
                        XamlUserType userType51 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType51.StaticInitializer = StaticInitializer_51_NavigationViewDisplayMode;
                        userType51.AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                        userType51.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                        userType51.AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                        xamlType = userType51;
                    }
                    break;

                case 52: // Microsoft.UI.Xaml.Controls.AutoSuggestBox
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 53: // Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode
                    {
                        XamlUserType userType53 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType53.StaticInitializer = StaticInitializer_53_NavigationViewOverflowLabelMode;
                        userType53.AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                        userType53.AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                        xamlType = userType53;
                    }
                    break;

                case 54: // Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus
                    {
                        XamlUserType userType54 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType54.StaticInitializer = StaticInitializer_54_NavigationViewSelectionFollowsFocus;
                        userType54.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                        userType54.AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                        xamlType = userType54;
                    }
                    break;

                case 55: // Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled
                    {
                        XamlUserType userType55 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType55.StaticInitializer = StaticInitializer_55_NavigationViewShoulderNavigationEnabled;
                        userType55.AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                        userType55.AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                        userType55.AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                        xamlType = userType55;
                    }
                    break;

                case 56: // Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings
                    {
                        XamlUserType userType56 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userType56.SetIsReturnTypeStub();
                        userType56.StaticInitializer = StaticInitializer_56_NavigationViewTemplateSettings;
                        xamlType = userType56;
                    }
                    break;

                case 57: // Microsoft.UI.Xaml.Controls.NavigationViewItem
                    {
                        XamlUserType userType57 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                        userType57.Activator = Activate_57_NavigationViewItem;
                        userType57.StaticInitializer = StaticInitializer_57_NavigationViewItem;
                        userType57.AddMemberName("Icon");
                        userType57.AddMemberName("CompactPaneLength");
                        userType57.AddMemberName("HasUnrealizedChildren");
                        userType57.AddMemberName("InfoBadge");
                        userType57.AddMemberName("IsChildSelected");
                        userType57.AddMemberName("IsExpanded");
                        userType57.AddMemberName("MenuItems");
                        userType57.AddMemberName("MenuItemsSource");
                        userType57.AddMemberName("SelectsOnInvoked");
                        xamlType = userType57;
                    }
                    break;

                case 58: // Microsoft.UI.Xaml.Controls.NavigationViewItemBase
                    {
                        XamlUserType userType58 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        userType58.StaticInitializer = StaticInitializer_58_NavigationViewItemBase;
                        userType58.AddMemberName("IsSelected");
                        xamlType = userType58;
                    }
                    break;

                case 59: // float
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 60: // Microsoft.UI.Xaml.Controls.InfoBadge
                    {
                        XamlUserType userType60 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        userType60.SetIsReturnTypeStub();
                        userType60.StaticInitializer = StaticInitializer_60_InfoBadge;
                        xamlType = userType60;
                    }
                    break;

                case 61: // Microsoft.UI.Xaml.Controls.NavigationViewItemHeader
                    {
                        XamlUserType userType61 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                        userType61.Activator = Activate_61_NavigationViewItemHeader;
                        userType61.StaticInitializer = StaticInitializer_61_NavigationViewItemHeader;
                        xamlType = userType61;
                    }
                    break;

                case 62: // WebView2
                    {
                        XamlUserType userType62 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                        userType62.Activator = Activate_62_WebView2;
                        userType62.StaticInitializer = StaticInitializer_62_WebView2;
                        userType62.AddMemberName("CanGoBack");
                        userType62.AddMemberName("CanGoForward");
                        userType62.AddMemberName("CoreWebView2");
                        userType62.AddMemberName("DefaultBackgroundColor");
                        userType62.AddMemberName("Source");
                        xamlType = userType62;
                    }
                    break;

                case 63:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 64: // Microsoft.Web.WebView2.Core.CoreWebView2
                    {
                        XamlUserType userType64 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userType64.SetIsReturnTypeStub();
                        userType64.StaticInitializer = StaticInitializer_64_CoreWebView2;
                        xamlType = userType64;
                    }
                    break;

                case 65: // System.Uri
                    {
                        XamlUserType userType65 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userType65.SetIsReturnTypeStub();
                        userType65.StaticInitializer = StaticInitializer_65_Uri;
                        xamlType = userType65;
                    }
                    break;

                case 66: // Sellaren.WinUI.Windows.HelpWindow
                    {
                        XamlUserType userType66 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType66.StaticInitializer = StaticInitializer_66_HelpWindow;
                        userType66.SetIsLocalType();
                        xamlType = userType66;
                    }
                    break;

                case 67: // Sellaren.WinUI.Windows.KeyMappingWindow
                    {
                        XamlUserType userType67 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType67.StaticInitializer = StaticInitializer_67_KeyMappingWindow;
                        userType67.SetIsLocalType();
                        xamlType = userType67;
                    }
                    break;

                case 68: // Microsoft.UI.Xaml.Controls.ItemsRepeater
                    {
                        XamlUserType userType68 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                        userType68.Activator = Activate_68_ItemsRepeater;
                        userType68.StaticInitializer = StaticInitializer_68_ItemsRepeater;
                        userType68.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate");
                        userType68.AddMemberName("ItemTemplate");
                        userType68.AddMemberName("Layout");
                        userType68.AddMemberName("Background");
                        userType68.AddMemberName("HorizontalCacheLength");
                        userType68.AddMemberName("ItemTransitionProvider");
                        userType68.AddMemberName("ItemsSource");
                        userType68.AddMemberName("ItemsSourceView");
                        userType68.AddMemberName("VerticalCacheLength");
                        xamlType = userType68;
                    }
                    break;

                case 69: // Microsoft.UI.Xaml.Controls.Layout
                    {
                        XamlUserType userType69 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userType69.StaticInitializer = StaticInitializer_69_Layout;
                        userType69.AddMemberName("IndexBasedLayoutOrientation");
                        xamlType = userType69;
                    }
                    break;

                case 70:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 71: // Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider
                    {
                        XamlUserType userType71 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userType71.SetIsReturnTypeStub();
                        userType71.StaticInitializer = StaticInitializer_71_ItemCollectionTransitionProvider;
                        xamlType = userType71;
                    }
                    break;

                case 72: // Microsoft.UI.Xaml.Controls.ItemsSourceView
                    {
                        XamlUserType userType72 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userType72.SetIsReturnTypeStub();
                        userType72.StaticInitializer = StaticInitializer_72_ItemsSourceView;
                        xamlType = userType72;
                    }
                    break;

                case 73: // Microsoft.UI.Xaml.Controls.UniformGridLayout
                    {
                        XamlUserType userType73 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                        userType73.Activator = Activate_73_UniformGridLayout;
                        userType73.StaticInitializer = StaticInitializer_73_UniformGridLayout;
                        userType73.AddMemberName("MinItemWidth");
                        userType73.AddMemberName("MinItemHeight");
                        userType73.AddMemberName("MinColumnSpacing");
                        userType73.AddMemberName("MinRowSpacing");
                        userType73.AddMemberName("ItemsJustification");
                        userType73.AddMemberName("ItemsStretch");
                        userType73.AddMemberName("MaximumRowsOrColumns");
                        userType73.AddMemberName("Orientation");
                        xamlType = userType73;
                    }
                    break;

                case 74: // Microsoft.UI.Xaml.Controls.VirtualizingLayout
                    {
                        XamlUserType userType74 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout"));
                        userType74.Activator = Activate_74_VirtualizingLayout;
                        userType74.StaticInitializer = StaticInitializer_74_VirtualizingLayout;
                        xamlType = userType74;
                    }
                    break;

                case 75: // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification
                    {
                        XamlUserType userType75 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType75.StaticInitializer = StaticInitializer_75_UniformGridLayoutItemsJustification;
                        userType75.AddEnumValue("Start", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Start);
                        userType75.AddEnumValue("Center", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Center);
                        userType75.AddEnumValue("End", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.End);
                        userType75.AddEnumValue("SpaceAround", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceAround);
                        userType75.AddEnumValue("SpaceBetween", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceBetween);
                        userType75.AddEnumValue("SpaceEvenly", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceEvenly);
                        xamlType = userType75;
                    }
                    break;

                case 76: // Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch
                    {
                        XamlUserType userType76 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType76.StaticInitializer = StaticInitializer_76_UniformGridLayoutItemsStretch;
                        userType76.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.None);
                        userType76.AddEnumValue("Fill", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Fill);
                        userType76.AddEnumValue("Uniform", global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Uniform);
                        xamlType = userType76;
                    }
                    break;

                case 77: // Microsoft.UI.Xaml.Controls.Orientation
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 78: // Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation
                    {
                        XamlUserType userType78 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType78.StaticInitializer = StaticInitializer_78_IndexBasedLayoutOrientation;
                        userType78.AddEnumValue("None", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.None);
                        userType78.AddEnumValue("TopToBottom", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.TopToBottom);
                        userType78.AddEnumValue("LeftToRight", global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.LeftToRight);
                        xamlType = userType78;
                    }
                    break;

                case 79: // WrapPanel
                    {
                        XamlUserType userType79 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                        userType79.Activator = Activate_79_WrapPanel;
                        userType79.StaticInitializer = StaticInitializer_79_WrapPanel;
                        userType79.AddMemberName("HorizontalSpacing");
                        userType79.AddMemberName("VerticalSpacing");
                        userType79.SetIsLocalType();
                        xamlType = userType79;
                    }
                    break;

                case 80: // Microsoft.UI.Xaml.Controls.ItemsStackPanel
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 81: // Sellaren.WinUI.Controls.LampGridView
                    {
                        XamlUserType userType81 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        userType81.Activator = Activate_81_LampGridView;
                        userType81.StaticInitializer = StaticInitializer_81_LampGridView;
                        userType81.AddMemberName("ShownGrid");
                        userType81.AddMemberName("CellCount");
                        userType81.SetIsLocalType();
                        xamlType = userType81;
                    }
                    break;

                case 82: // LampGrid
                    {
                        XamlUserType userType82 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        userType82.SetIsReturnTypeStub();
                        userType82.StaticInitializer = StaticInitializer_82_LampGrid;
                        xamlType = userType82;
                    }
                    break;

                case 83: // Microsoft.UI.Xaml.Controls.DropDownButton
                    {
                        XamlUserType userType83 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"));
                        userType83.Activator = Activate_83_DropDownButton;
                        userType83.StaticInitializer = StaticInitializer_83_DropDownButton;
                        xamlType = userType83;
                    }
                    break;

                case 84: // Microsoft.UI.Xaml.Controls.MenuFlyout
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 85: // Microsoft.UI.Xaml.Controls.NumberBox
                    {
                        XamlUserType userType85 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        userType85.Activator = Activate_85_NumberBox;
                        userType85.StaticInitializer = StaticInitializer_85_NumberBox;
                        userType85.AddMemberName("SpinButtonPlacementMode");
                        userType85.AddMemberName("AcceptsExpression");
                        userType85.AddMemberName("Description");
                        userType85.AddMemberName("Header");
                        userType85.AddMemberName("HeaderTemplate");
                        userType85.AddMemberName("IsWrapEnabled");
                        userType85.AddMemberName("LargeChange");
                        userType85.AddMemberName("Maximum");
                        userType85.AddMemberName("Minimum");
                        userType85.AddMemberName("NumberFormatter");
                        userType85.AddMemberName("PlaceholderText");
                        userType85.AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                        userType85.AddMemberName("SelectionFlyout");
                        userType85.AddMemberName("SelectionHighlightColor");
                        userType85.AddMemberName("SmallChange");
                        userType85.AddMemberName("Text");
                        userType85.AddMemberName("TextReadingOrder");
                        userType85.AddMemberName("ValidationMode");
                        userType85.AddMemberName("Value");
                        xamlType = userType85;
                    }
                    break;

                case 86: // Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode
                    {
                        XamlUserType userType86 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType86.StaticInitializer = StaticInitializer_86_NumberBoxSpinButtonPlacementMode;
                        userType86.AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                        userType86.AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                        userType86.AddEnumValue("Inline", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                        xamlType = userType86;
                    }
                    break;

                case 87: // Microsoft.UI.Xaml.Controls.INumberFormatter2
                    {
                        XamlUserType userType87 = new XamlUserType(this, typeName, userType, null);
                        userType87.SetIsReturnTypeStub();
                        userType87.StaticInitializer = StaticInitializer_87_INumberFormatter2;
                        xamlType = userType87;
                    }
                    break;

                case 88:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 89:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 90:
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 91: // Microsoft.UI.Xaml.Controls.NumberBoxValidationMode
                    {
                        XamlUserType userType91 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        userType91.StaticInitializer = StaticInitializer_91_NumberBoxValidationMode;
                        userType91.AddEnumValue("InvalidInputOverwritten", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                        userType91.AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                        xamlType = userType91;
                    }
                    break;

                case 92: // Microsoft.UI.Xaml.Controls.MenuBar
                    {
                        XamlUserType userType92 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        userType92.Activator = Activate_92_MenuBar;
                        userType92.StaticInitializer = StaticInitializer_92_MenuBar;
                        userType92.SetContentPropertyName("Microsoft.UI.Xaml.Controls.MenuBar.Items");
                        userType92.AddMemberName("Items");
                        xamlType = userType92;
                    }
                    break;

                case 93: // System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.MenuBarItem>
                    {
                        XamlUserType userType93 = new XamlUserType(this, typeName, userType, null);
                        userType93.SetIsReturnTypeStub();
                        userType93.StaticInitializer = StaticInitializer_93_IList;
                        userType93.CollectionAdd = VectorAdd_93_IList;
                        xamlType = userType93;
                    }
                    break;

                case 94: // Microsoft.UI.Xaml.Controls.MenuBarItem
                    {
                        XamlUserType userType94 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        userType94.Activator = Activate_94_MenuBarItem;
                        userType94.StaticInitializer = StaticInitializer_94_MenuBarItem;
                        userType94.SetContentPropertyName("Microsoft.UI.Xaml.Controls.MenuBarItem.Items");
                        userType94.AddMemberName("Items");
                        userType94.AddMemberName("Title");
                        xamlType = userType94;
                    }
                    break;

                case 95: // System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase>
                    {
                        XamlUserType userType95 = new XamlUserType(this, typeName, userType, null);
                        userType95.SetIsReturnTypeStub();
                        userType95.StaticInitializer = StaticInitializer_95_IList;
                        userType95.CollectionAdd = VectorAdd_95_IList;
                        xamlType = userType95;
                    }
                    break;

                case 96: // Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase
                    xamlType = new XamlSystemBaseType(typeName, userType);
                    break;

                case 97: // Sellaren.WinUI.MainWindow
                    {
                        XamlUserType userType97 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType97.Activator = Activate_97_MainWindow;
                        userType97.StaticInitializer = StaticInitializer_97_MainWindow;
                        userType97.SetIsLocalType();
                        xamlType = userType97;
                    }
                    break;

                case 98: // Sellaren.WinUI.Windows.PuntersWindow
                    {
                        XamlUserType userType98 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType98.StaticInitializer = StaticInitializer_98_PuntersWindow;
                        userType98.SetIsLocalType();
                        xamlType = userType98;
                    }
                    break;

                case 99: // Sellaren.WinUI.Windows.SettingsWindow
                    {
                        XamlUserType userType99 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType99.StaticInitializer = StaticInitializer_99_SettingsWindow;
                        userType99.SetIsLocalType();
                        xamlType = userType99;
                    }
                    break;

                case 100: // Sellaren.WinUI.Windows.SnapshotsWindow
                    {
                        XamlUserType userType100 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        userType100.StaticInitializer = StaticInitializer_100_SnapshotsWindow;
                        userType100.SetIsLocalType();
                        xamlType = userType100;
                    }
                    break;

                case 101: // Microsoft.UI.Xaml.Controls.TreeViewNode
                    {
                        XamlUserType userType101 = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        userType101.Activator = Activate_101_TreeViewNode;
                        userType101.StaticInitializer = StaticInitializer_101_TreeViewNode;
                        userType101.AddMemberName("Children");
                        userType101.AddMemberName("Content");
                        userType101.AddMemberName("Depth");
                        userType101.AddMemberName("HasChildren");
                        userType101.AddMemberName("HasUnrealizedChildren");
                        userType101.AddMemberName("IsExpanded");
                        userType101.AddMemberName("Parent");
                        userType101.SetIsBindable();
                        xamlType = userType101;
                    }
                    break;

                case 102: // System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>
                    {
                        XamlUserType userType102 = new XamlUserType(this, typeName, userType, null);
                        userType102.SetIsReturnTypeStub();
                        userType102.StaticInitializer = StaticInitializer_102_IList;
                        userType102.CollectionAdd = VectorAdd_102_IList;
                        xamlType = userType102;
                    }
                    break;
            }
            return xamlType;
        }
    }
}

#pragma warning restore 1591
