#pragma warning disable 1591
#nullable enable

namespace Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember? xamlMember = null;
            switch(longMemberName)
            {
                case "Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.XamlControlsResources");
                    var xamlMember_0_XamlControlsResources_UseCompactResources = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "UseCompactResources","Boolean");
                    xamlMember_0_XamlControlsResources_UseCompactResources.SetIsDependencyProperty();
                    xamlMember_0_XamlControlsResources_UseCompactResources.Getter = get_0_XamlControlsResources_UseCompactResources;
                    xamlMember_0_XamlControlsResources_UseCompactResources.Setter = set_0_XamlControlsResources_UseCompactResources;
                    xamlMember = xamlMember_0_XamlControlsResources_UseCompactResources;
                    break;
                case "Windows.UI.Color.A":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    var xamlMember_1_Color_A = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "A","Byte");
                    xamlMember_1_Color_A.Getter = get_1_Color_A;
                    xamlMember_1_Color_A.Setter = set_1_Color_A;
                    xamlMember = xamlMember_1_Color_A;
                    break;
                case "Windows.UI.Color.R":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    var xamlMember_2_Color_R = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "R","Byte");
                    xamlMember_2_Color_R.Getter = get_2_Color_R;
                    xamlMember_2_Color_R.Setter = set_2_Color_R;
                    xamlMember = xamlMember_2_Color_R;
                    break;
                case "Windows.UI.Color.G":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    var xamlMember_3_Color_G = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "G","Byte");
                    xamlMember_3_Color_G.Getter = get_3_Color_G;
                    xamlMember_3_Color_G.Setter = set_3_Color_G;
                    xamlMember = xamlMember_3_Color_G;
                    break;
                case "Windows.UI.Color.B":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    var xamlMember_4_Color_B = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "B","Byte");
                    xamlMember_4_Color_B.Getter = get_4_Color_B;
                    xamlMember_4_Color_B.Setter = set_4_Color_B;
                    xamlMember = xamlMember_4_Color_B;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopLeft":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    var xamlMember_5_CornerRadius_TopLeft = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "TopLeft","Double");
                    xamlMember_5_CornerRadius_TopLeft.Getter = get_5_CornerRadius_TopLeft;
                    xamlMember_5_CornerRadius_TopLeft.Setter = set_5_CornerRadius_TopLeft;
                    xamlMember = xamlMember_5_CornerRadius_TopLeft;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.TopRight":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    var xamlMember_6_CornerRadius_TopRight = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "TopRight","Double");
                    xamlMember_6_CornerRadius_TopRight.Getter = get_6_CornerRadius_TopRight;
                    xamlMember_6_CornerRadius_TopRight.Setter = set_6_CornerRadius_TopRight;
                    xamlMember = xamlMember_6_CornerRadius_TopRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomRight":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    var xamlMember_7_CornerRadius_BottomRight = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "BottomRight","Double");
                    xamlMember_7_CornerRadius_BottomRight.Getter = get_7_CornerRadius_BottomRight;
                    xamlMember_7_CornerRadius_BottomRight.Setter = set_7_CornerRadius_BottomRight;
                    xamlMember = xamlMember_7_CornerRadius_BottomRight;
                    break;
                case "Microsoft.UI.Xaml.CornerRadius.BottomLeft":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.CornerRadius");
                    var xamlMember_8_CornerRadius_BottomLeft = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "BottomLeft","Double");
                    xamlMember_8_CornerRadius_BottomLeft.Getter = get_8_CornerRadius_BottomLeft;
                    xamlMember_8_CornerRadius_BottomLeft.Setter = set_8_CornerRadius_BottomLeft;
                    xamlMember = xamlMember_8_CornerRadius_BottomLeft;
                    break;
                case "Sellaren.WinUI.Controls.CreditMeterPanel.GlowIntensity":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CreditMeterPanel");
                    var xamlMember_9_CreditMeterPanel_GlowIntensity = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "GlowIntensity","Int32");
                    xamlMember_9_CreditMeterPanel_GlowIntensity.Getter = get_9_CreditMeterPanel_GlowIntensity;
                    xamlMember_9_CreditMeterPanel_GlowIntensity.Setter = set_9_CreditMeterPanel_GlowIntensity;
                    xamlMember = xamlMember_9_CreditMeterPanel_GlowIntensity;
                    break;
                case "Sellaren.WinUI.Controls.CreditMeterPanel.ShowCaption":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CreditMeterPanel");
                    var xamlMember_10_CreditMeterPanel_ShowCaption = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ShowCaption","Boolean");
                    xamlMember_10_CreditMeterPanel_ShowCaption.Getter = get_10_CreditMeterPanel_ShowCaption;
                    xamlMember_10_CreditMeterPanel_ShowCaption.Setter = set_10_CreditMeterPanel_ShowCaption;
                    xamlMember = xamlMember_10_CreditMeterPanel_ShowCaption;
                    break;
                case "Sellaren.WinUI.Controls.CreditMeterPanel.CaptionText":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CreditMeterPanel");
                    var xamlMember_11_CreditMeterPanel_CaptionText = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CaptionText","String");
                    xamlMember_11_CreditMeterPanel_CaptionText.Getter = get_11_CreditMeterPanel_CaptionText;
                    xamlMember_11_CreditMeterPanel_CaptionText.Setter = set_11_CreditMeterPanel_CaptionText;
                    xamlMember = xamlMember_11_CreditMeterPanel_CaptionText;
                    break;
                case "Sellaren.WinUI.Controls.DiagnosticsPanel.Symbols":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.DiagnosticsPanel");
                    var xamlMember_12_DiagnosticsPanel_Symbols = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Symbols","Sellaren.Core.Boards.Electrocoin.SymbolPlan");
                    xamlMember_12_DiagnosticsPanel_Symbols.Getter = get_12_DiagnosticsPanel_Symbols;
                    xamlMember_12_DiagnosticsPanel_Symbols.Setter = set_12_DiagnosticsPanel_Symbols;
                    xamlMember = xamlMember_12_DiagnosticsPanel_Symbols;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.Header":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    var xamlMember_13_Expander_Header = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Header","Object");
                    xamlMember_13_Expander_Header.SetIsDependencyProperty();
                    xamlMember_13_Expander_Header.Getter = get_13_Expander_Header;
                    xamlMember_13_Expander_Header.Setter = set_13_Expander_Header;
                    xamlMember = xamlMember_13_Expander_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.ExpandDirection":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    var xamlMember_14_Expander_ExpandDirection = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ExpandDirection","Microsoft.UI.Xaml.Controls.ExpandDirection");
                    xamlMember_14_Expander_ExpandDirection.SetIsDependencyProperty();
                    xamlMember_14_Expander_ExpandDirection.Getter = get_14_Expander_ExpandDirection;
                    xamlMember_14_Expander_ExpandDirection.Setter = set_14_Expander_ExpandDirection;
                    xamlMember = xamlMember_14_Expander_ExpandDirection;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplate":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    var xamlMember_15_Expander_HeaderTemplate = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HeaderTemplate","Microsoft.UI.Xaml.DataTemplate");
                    xamlMember_15_Expander_HeaderTemplate.SetIsDependencyProperty();
                    xamlMember_15_Expander_HeaderTemplate.Getter = get_15_Expander_HeaderTemplate;
                    xamlMember_15_Expander_HeaderTemplate.Setter = set_15_Expander_HeaderTemplate;
                    xamlMember = xamlMember_15_Expander_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.HeaderTemplateSelector":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    var xamlMember_16_Expander_HeaderTemplateSelector = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HeaderTemplateSelector","Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember_16_Expander_HeaderTemplateSelector.SetIsDependencyProperty();
                    xamlMember_16_Expander_HeaderTemplateSelector.Getter = get_16_Expander_HeaderTemplateSelector;
                    xamlMember_16_Expander_HeaderTemplateSelector.Setter = set_16_Expander_HeaderTemplateSelector;
                    xamlMember = xamlMember_16_Expander_HeaderTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.IsExpanded":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    var xamlMember_17_Expander_IsExpanded = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsExpanded","Boolean");
                    xamlMember_17_Expander_IsExpanded.SetIsDependencyProperty();
                    xamlMember_17_Expander_IsExpanded.Getter = get_17_Expander_IsExpanded;
                    xamlMember_17_Expander_IsExpanded.Setter = set_17_Expander_IsExpanded;
                    xamlMember = xamlMember_17_Expander_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.Expander.TemplateSettings":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Expander");
                    var xamlMember_18_Expander_TemplateSettings = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "TemplateSettings","Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings");
                    xamlMember_18_Expander_TemplateSettings.Getter = get_18_Expander_TemplateSettings;
                    xamlMember_18_Expander_TemplateSettings.SetIsReadOnly();
                    xamlMember = xamlMember_18_Expander_TemplateSettings;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Content":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_19_InfoBar_Content = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Content","Object");
                    xamlMember_19_InfoBar_Content.SetIsDependencyProperty();
                    xamlMember_19_InfoBar_Content.Getter = get_19_InfoBar_Content;
                    xamlMember_19_InfoBar_Content.Setter = set_19_InfoBar_Content;
                    xamlMember = xamlMember_19_InfoBar_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsOpen":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_20_InfoBar_IsOpen = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsOpen","Boolean");
                    xamlMember_20_InfoBar_IsOpen.SetIsDependencyProperty();
                    xamlMember_20_InfoBar_IsOpen.Getter = get_20_InfoBar_IsOpen;
                    xamlMember_20_InfoBar_IsOpen.Setter = set_20_InfoBar_IsOpen;
                    xamlMember = xamlMember_20_InfoBar_IsOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ActionButton":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_21_InfoBar_ActionButton = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ActionButton","Microsoft.UI.Xaml.Controls.Primitives.ButtonBase");
                    xamlMember_21_InfoBar_ActionButton.SetIsDependencyProperty();
                    xamlMember_21_InfoBar_ActionButton.Getter = get_21_InfoBar_ActionButton;
                    xamlMember_21_InfoBar_ActionButton.Setter = set_21_InfoBar_ActionButton;
                    xamlMember = xamlMember_21_InfoBar_ActionButton;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommand":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_22_InfoBar_CloseButtonCommand = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CloseButtonCommand","System.Windows.Input.ICommand");
                    xamlMember_22_InfoBar_CloseButtonCommand.SetIsDependencyProperty();
                    xamlMember_22_InfoBar_CloseButtonCommand.Getter = get_22_InfoBar_CloseButtonCommand;
                    xamlMember_22_InfoBar_CloseButtonCommand.Setter = set_22_InfoBar_CloseButtonCommand;
                    xamlMember = xamlMember_22_InfoBar_CloseButtonCommand;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonCommandParameter":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_23_InfoBar_CloseButtonCommandParameter = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CloseButtonCommandParameter","Object");
                    xamlMember_23_InfoBar_CloseButtonCommandParameter.SetIsDependencyProperty();
                    xamlMember_23_InfoBar_CloseButtonCommandParameter.Getter = get_23_InfoBar_CloseButtonCommandParameter;
                    xamlMember_23_InfoBar_CloseButtonCommandParameter.Setter = set_23_InfoBar_CloseButtonCommandParameter;
                    xamlMember = xamlMember_23_InfoBar_CloseButtonCommandParameter;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.CloseButtonStyle":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_24_InfoBar_CloseButtonStyle = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CloseButtonStyle","Microsoft.UI.Xaml.Style");
                    xamlMember_24_InfoBar_CloseButtonStyle.SetIsDependencyProperty();
                    xamlMember_24_InfoBar_CloseButtonStyle.Getter = get_24_InfoBar_CloseButtonStyle;
                    xamlMember_24_InfoBar_CloseButtonStyle.Setter = set_24_InfoBar_CloseButtonStyle;
                    xamlMember = xamlMember_24_InfoBar_CloseButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.ContentTemplate":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_25_InfoBar_ContentTemplate = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ContentTemplate","Microsoft.UI.Xaml.DataTemplate");
                    xamlMember_25_InfoBar_ContentTemplate.SetIsDependencyProperty();
                    xamlMember_25_InfoBar_ContentTemplate.Getter = get_25_InfoBar_ContentTemplate;
                    xamlMember_25_InfoBar_ContentTemplate.Setter = set_25_InfoBar_ContentTemplate;
                    xamlMember = xamlMember_25_InfoBar_ContentTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IconSource":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_26_InfoBar_IconSource = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IconSource","Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember_26_InfoBar_IconSource.SetIsDependencyProperty();
                    xamlMember_26_InfoBar_IconSource.Getter = get_26_InfoBar_IconSource;
                    xamlMember_26_InfoBar_IconSource.Setter = set_26_InfoBar_IconSource;
                    xamlMember = xamlMember_26_InfoBar_IconSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsClosable":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_27_InfoBar_IsClosable = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsClosable","Boolean");
                    xamlMember_27_InfoBar_IsClosable.SetIsDependencyProperty();
                    xamlMember_27_InfoBar_IsClosable.Getter = get_27_InfoBar_IsClosable;
                    xamlMember_27_InfoBar_IsClosable.Setter = set_27_InfoBar_IsClosable;
                    xamlMember = xamlMember_27_InfoBar_IsClosable;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.IsIconVisible":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_28_InfoBar_IsIconVisible = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsIconVisible","Boolean");
                    xamlMember_28_InfoBar_IsIconVisible.SetIsDependencyProperty();
                    xamlMember_28_InfoBar_IsIconVisible.Getter = get_28_InfoBar_IsIconVisible;
                    xamlMember_28_InfoBar_IsIconVisible.Setter = set_28_InfoBar_IsIconVisible;
                    xamlMember = xamlMember_28_InfoBar_IsIconVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Message":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_29_InfoBar_Message = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Message","String");
                    xamlMember_29_InfoBar_Message.SetIsDependencyProperty();
                    xamlMember_29_InfoBar_Message.Getter = get_29_InfoBar_Message;
                    xamlMember_29_InfoBar_Message.Setter = set_29_InfoBar_Message;
                    xamlMember = xamlMember_29_InfoBar_Message;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Severity":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_30_InfoBar_Severity = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Severity","Microsoft.UI.Xaml.Controls.InfoBarSeverity");
                    xamlMember_30_InfoBar_Severity.SetIsDependencyProperty();
                    xamlMember_30_InfoBar_Severity.Getter = get_30_InfoBar_Severity;
                    xamlMember_30_InfoBar_Severity.Setter = set_30_InfoBar_Severity;
                    xamlMember = xamlMember_30_InfoBar_Severity;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.TemplateSettings":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_31_InfoBar_TemplateSettings = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "TemplateSettings","Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings");
                    xamlMember_31_InfoBar_TemplateSettings.SetIsDependencyProperty();
                    xamlMember_31_InfoBar_TemplateSettings.Getter = get_31_InfoBar_TemplateSettings;
                    xamlMember_31_InfoBar_TemplateSettings.SetIsReadOnly();
                    xamlMember = xamlMember_31_InfoBar_TemplateSettings;
                    break;
                case "Microsoft.UI.Xaml.Controls.InfoBar.Title":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.InfoBar");
                    var xamlMember_32_InfoBar_Title = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Title","String");
                    xamlMember_32_InfoBar_Title.SetIsDependencyProperty();
                    xamlMember_32_InfoBar_Title.Getter = get_32_InfoBar_Title;
                    xamlMember_32_InfoBar_Title.Setter = set_32_InfoBar_Title;
                    xamlMember = xamlMember_32_InfoBar_Title;
                    break;
                case "Sellaren.WinUI.Controls.WinBankPanel.GlowIntensity":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.WinBankPanel");
                    var xamlMember_33_WinBankPanel_GlowIntensity = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "GlowIntensity","Int32");
                    xamlMember_33_WinBankPanel_GlowIntensity.Getter = get_33_WinBankPanel_GlowIntensity;
                    xamlMember_33_WinBankPanel_GlowIntensity.Setter = set_33_WinBankPanel_GlowIntensity;
                    xamlMember = xamlMember_33_WinBankPanel_GlowIntensity;
                    break;
                case "Sellaren.WinUI.Controls.WinBankPanel.ShowCaption":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.WinBankPanel");
                    var xamlMember_34_WinBankPanel_ShowCaption = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ShowCaption","Boolean");
                    xamlMember_34_WinBankPanel_ShowCaption.Getter = get_34_WinBankPanel_ShowCaption;
                    xamlMember_34_WinBankPanel_ShowCaption.Setter = set_34_WinBankPanel_ShowCaption;
                    xamlMember = xamlMember_34_WinBankPanel_ShowCaption;
                    break;
                case "Sellaren.WinUI.Controls.WinBankPanel.CaptionText":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.WinBankPanel");
                    var xamlMember_35_WinBankPanel_CaptionText = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CaptionText","String");
                    xamlMember_35_WinBankPanel_CaptionText.Getter = get_35_WinBankPanel_CaptionText;
                    xamlMember_35_WinBankPanel_CaptionText.Setter = set_35_WinBankPanel_CaptionText;
                    xamlMember = xamlMember_35_WinBankPanel_CaptionText;
                    break;
                case "Sellaren.WinUI.Controls.WinPlanPanel.Arrangement":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.WinPlanPanel");
                    var xamlMember_36_WinPlanPanel_Arrangement = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Arrangement","Sellaren.WinUI.Controls.WinPlanArrangement");
                    xamlMember_36_WinPlanPanel_Arrangement.Getter = get_36_WinPlanPanel_Arrangement;
                    xamlMember_36_WinPlanPanel_Arrangement.Setter = set_36_WinPlanPanel_Arrangement;
                    xamlMember = xamlMember_36_WinPlanPanel_Arrangement;
                    break;
                case "Sellaren.WinUI.Controls.CabinetView.EditModeActive":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CabinetView");
                    var xamlMember_37_CabinetView_EditModeActive = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "EditModeActive","Boolean");
                    xamlMember_37_CabinetView_EditModeActive.Getter = get_37_CabinetView_EditModeActive;
                    xamlMember_37_CabinetView_EditModeActive.Setter = set_37_CabinetView_EditModeActive;
                    xamlMember = xamlMember_37_CabinetView_EditModeActive;
                    break;
                case "Sellaren.WinUI.Controls.CabinetView.HostCanGrow":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CabinetView");
                    var xamlMember_38_CabinetView_HostCanGrow = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HostCanGrow","System.Func`1<Boolean>");
                    xamlMember_38_CabinetView_HostCanGrow.Getter = get_38_CabinetView_HostCanGrow;
                    xamlMember_38_CabinetView_HostCanGrow.Setter = set_38_CabinetView_HostCanGrow;
                    xamlMember = xamlMember_38_CabinetView_HostCanGrow;
                    break;
                case "Sellaren.WinUI.Controls.CabinetView.KeepZoomOnDoubleTap":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CabinetView");
                    var xamlMember_39_CabinetView_KeepZoomOnDoubleTap = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "KeepZoomOnDoubleTap","System.Func`1<Boolean>");
                    xamlMember_39_CabinetView_KeepZoomOnDoubleTap.Getter = get_39_CabinetView_KeepZoomOnDoubleTap;
                    xamlMember_39_CabinetView_KeepZoomOnDoubleTap.Setter = set_39_CabinetView_KeepZoomOnDoubleTap;
                    xamlMember = xamlMember_39_CabinetView_KeepZoomOnDoubleTap;
                    break;
                case "Sellaren.WinUI.Controls.CabinetView.UserZoom":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CabinetView");
                    var xamlMember_40_CabinetView_UserZoom = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "UserZoom","Double");
                    xamlMember_40_CabinetView_UserZoom.Getter = get_40_CabinetView_UserZoom;
                    xamlMember_40_CabinetView_UserZoom.SetIsReadOnly();
                    xamlMember = xamlMember_40_CabinetView_UserZoom;
                    break;
                case "Sellaren.WinUI.Controls.CabinetView.ZoomPercent":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CabinetView");
                    var xamlMember_41_CabinetView_ZoomPercent = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ZoomPercent","Int32");
                    xamlMember_41_CabinetView_ZoomPercent.Getter = get_41_CabinetView_ZoomPercent;
                    xamlMember_41_CabinetView_ZoomPercent.SetIsReadOnly();
                    xamlMember = xamlMember_41_CabinetView_ZoomPercent;
                    break;
                case "Sellaren.WinUI.Controls.CabinetView.PixelsPerDesignUnit":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.CabinetView");
                    var xamlMember_42_CabinetView_PixelsPerDesignUnit = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PixelsPerDesignUnit","Double");
                    xamlMember_42_CabinetView_PixelsPerDesignUnit.Getter = get_42_CabinetView_PixelsPerDesignUnit;
                    xamlMember_42_CabinetView_PixelsPerDesignUnit.SetIsReadOnly();
                    xamlMember = xamlMember_42_CabinetView_PixelsPerDesignUnit;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneDisplayMode":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_43_NavigationView_PaneDisplayMode = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PaneDisplayMode","Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode");
                    xamlMember_43_NavigationView_PaneDisplayMode.SetIsDependencyProperty();
                    xamlMember_43_NavigationView_PaneDisplayMode.Getter = get_43_NavigationView_PaneDisplayMode;
                    xamlMember_43_NavigationView_PaneDisplayMode.Setter = set_43_NavigationView_PaneDisplayMode;
                    xamlMember = xamlMember_43_NavigationView_PaneDisplayMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsSettingsVisible":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_44_NavigationView_IsSettingsVisible = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsSettingsVisible","Boolean");
                    xamlMember_44_NavigationView_IsSettingsVisible.SetIsDependencyProperty();
                    xamlMember_44_NavigationView_IsSettingsVisible.Getter = get_44_NavigationView_IsSettingsVisible;
                    xamlMember_44_NavigationView_IsSettingsVisible.Setter = set_44_NavigationView_IsSettingsVisible;
                    xamlMember = xamlMember_44_NavigationView_IsSettingsVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackButtonVisible":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_45_NavigationView_IsBackButtonVisible = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsBackButtonVisible","Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible");
                    xamlMember_45_NavigationView_IsBackButtonVisible.SetIsDependencyProperty();
                    xamlMember_45_NavigationView_IsBackButtonVisible.Getter = get_45_NavigationView_IsBackButtonVisible;
                    xamlMember_45_NavigationView_IsBackButtonVisible.Setter = set_45_NavigationView_IsBackButtonVisible;
                    xamlMember = xamlMember_45_NavigationView_IsBackButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OpenPaneLength":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_46_NavigationView_OpenPaneLength = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "OpenPaneLength","Double");
                    xamlMember_46_NavigationView_OpenPaneLength.SetIsDependencyProperty();
                    xamlMember_46_NavigationView_OpenPaneLength.Getter = get_46_NavigationView_OpenPaneLength;
                    xamlMember_46_NavigationView_OpenPaneLength.Setter = set_46_NavigationView_OpenPaneLength;
                    xamlMember = xamlMember_46_NavigationView_OpenPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AutoSuggestBox":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_47_NavigationView_AutoSuggestBox = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "AutoSuggestBox","Microsoft.UI.Xaml.Controls.AutoSuggestBox");
                    xamlMember_47_NavigationView_AutoSuggestBox.SetIsDependencyProperty();
                    xamlMember_47_NavigationView_AutoSuggestBox.Getter = get_47_NavigationView_AutoSuggestBox;
                    xamlMember_47_NavigationView_AutoSuggestBox.Setter = set_47_NavigationView_AutoSuggestBox;
                    xamlMember = xamlMember_47_NavigationView_AutoSuggestBox;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItems":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_48_NavigationView_MenuItems = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MenuItems","System.Collections.Generic.IList`1<Object>");
                    xamlMember_48_NavigationView_MenuItems.SetIsDependencyProperty();
                    xamlMember_48_NavigationView_MenuItems.Getter = get_48_NavigationView_MenuItems;
                    xamlMember_48_NavigationView_MenuItems.SetIsReadOnly();
                    xamlMember = xamlMember_48_NavigationView_MenuItems;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.AlwaysShowHeader":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_49_NavigationView_AlwaysShowHeader = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "AlwaysShowHeader","Boolean");
                    xamlMember_49_NavigationView_AlwaysShowHeader.SetIsDependencyProperty();
                    xamlMember_49_NavigationView_AlwaysShowHeader.Getter = get_49_NavigationView_AlwaysShowHeader;
                    xamlMember_49_NavigationView_AlwaysShowHeader.Setter = set_49_NavigationView_AlwaysShowHeader;
                    xamlMember = xamlMember_49_NavigationView_AlwaysShowHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactModeThresholdWidth":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_50_NavigationView_CompactModeThresholdWidth = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CompactModeThresholdWidth","Double");
                    xamlMember_50_NavigationView_CompactModeThresholdWidth.SetIsDependencyProperty();
                    xamlMember_50_NavigationView_CompactModeThresholdWidth.Getter = get_50_NavigationView_CompactModeThresholdWidth;
                    xamlMember_50_NavigationView_CompactModeThresholdWidth.Setter = set_50_NavigationView_CompactModeThresholdWidth;
                    xamlMember = xamlMember_50_NavigationView_CompactModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.CompactPaneLength":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_51_NavigationView_CompactPaneLength = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CompactPaneLength","Double");
                    xamlMember_51_NavigationView_CompactPaneLength.SetIsDependencyProperty();
                    xamlMember_51_NavigationView_CompactPaneLength.Getter = get_51_NavigationView_CompactPaneLength;
                    xamlMember_51_NavigationView_CompactPaneLength.Setter = set_51_NavigationView_CompactPaneLength;
                    xamlMember = xamlMember_51_NavigationView_CompactPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ContentOverlay":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_52_NavigationView_ContentOverlay = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ContentOverlay","Microsoft.UI.Xaml.UIElement");
                    xamlMember_52_NavigationView_ContentOverlay.SetIsDependencyProperty();
                    xamlMember_52_NavigationView_ContentOverlay.Getter = get_52_NavigationView_ContentOverlay;
                    xamlMember_52_NavigationView_ContentOverlay.Setter = set_52_NavigationView_ContentOverlay;
                    xamlMember = xamlMember_52_NavigationView_ContentOverlay;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.DisplayMode":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_53_NavigationView_DisplayMode = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "DisplayMode","Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode");
                    xamlMember_53_NavigationView_DisplayMode.SetIsDependencyProperty();
                    xamlMember_53_NavigationView_DisplayMode.Getter = get_53_NavigationView_DisplayMode;
                    xamlMember_53_NavigationView_DisplayMode.SetIsReadOnly();
                    xamlMember = xamlMember_53_NavigationView_DisplayMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ExpandedModeThresholdWidth":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_54_NavigationView_ExpandedModeThresholdWidth = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ExpandedModeThresholdWidth","Double");
                    xamlMember_54_NavigationView_ExpandedModeThresholdWidth.SetIsDependencyProperty();
                    xamlMember_54_NavigationView_ExpandedModeThresholdWidth.Getter = get_54_NavigationView_ExpandedModeThresholdWidth;
                    xamlMember_54_NavigationView_ExpandedModeThresholdWidth.Setter = set_54_NavigationView_ExpandedModeThresholdWidth;
                    xamlMember = xamlMember_54_NavigationView_ExpandedModeThresholdWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItems":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_55_NavigationView_FooterMenuItems = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "FooterMenuItems","System.Collections.Generic.IList`1<Object>");
                    xamlMember_55_NavigationView_FooterMenuItems.SetIsDependencyProperty();
                    xamlMember_55_NavigationView_FooterMenuItems.Getter = get_55_NavigationView_FooterMenuItems;
                    xamlMember_55_NavigationView_FooterMenuItems.SetIsReadOnly();
                    xamlMember = xamlMember_55_NavigationView_FooterMenuItems;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.FooterMenuItemsSource":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_56_NavigationView_FooterMenuItemsSource = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "FooterMenuItemsSource","Object");
                    xamlMember_56_NavigationView_FooterMenuItemsSource.SetIsDependencyProperty();
                    xamlMember_56_NavigationView_FooterMenuItemsSource.Getter = get_56_NavigationView_FooterMenuItemsSource;
                    xamlMember_56_NavigationView_FooterMenuItemsSource.Setter = set_56_NavigationView_FooterMenuItemsSource;
                    xamlMember = xamlMember_56_NavigationView_FooterMenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.Header":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_57_NavigationView_Header = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Header","Object");
                    xamlMember_57_NavigationView_Header.SetIsDependencyProperty();
                    xamlMember_57_NavigationView_Header.Getter = get_57_NavigationView_Header;
                    xamlMember_57_NavigationView_Header.Setter = set_57_NavigationView_Header;
                    xamlMember = xamlMember_57_NavigationView_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.HeaderTemplate":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_58_NavigationView_HeaderTemplate = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HeaderTemplate","Microsoft.UI.Xaml.DataTemplate");
                    xamlMember_58_NavigationView_HeaderTemplate.SetIsDependencyProperty();
                    xamlMember_58_NavigationView_HeaderTemplate.Getter = get_58_NavigationView_HeaderTemplate;
                    xamlMember_58_NavigationView_HeaderTemplate.Setter = set_58_NavigationView_HeaderTemplate;
                    xamlMember = xamlMember_58_NavigationView_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsBackEnabled":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_59_NavigationView_IsBackEnabled = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsBackEnabled","Boolean");
                    xamlMember_59_NavigationView_IsBackEnabled.SetIsDependencyProperty();
                    xamlMember_59_NavigationView_IsBackEnabled.Getter = get_59_NavigationView_IsBackEnabled;
                    xamlMember_59_NavigationView_IsBackEnabled.Setter = set_59_NavigationView_IsBackEnabled;
                    xamlMember = xamlMember_59_NavigationView_IsBackEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpen":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_60_NavigationView_IsPaneOpen = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsPaneOpen","Boolean");
                    xamlMember_60_NavigationView_IsPaneOpen.SetIsDependencyProperty();
                    xamlMember_60_NavigationView_IsPaneOpen.Getter = get_60_NavigationView_IsPaneOpen;
                    xamlMember_60_NavigationView_IsPaneOpen.Setter = set_60_NavigationView_IsPaneOpen;
                    xamlMember = xamlMember_60_NavigationView_IsPaneOpen;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneToggleButtonVisible":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_61_NavigationView_IsPaneToggleButtonVisible = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsPaneToggleButtonVisible","Boolean");
                    xamlMember_61_NavigationView_IsPaneToggleButtonVisible.SetIsDependencyProperty();
                    xamlMember_61_NavigationView_IsPaneToggleButtonVisible.Getter = get_61_NavigationView_IsPaneToggleButtonVisible;
                    xamlMember_61_NavigationView_IsPaneToggleButtonVisible.Setter = set_61_NavigationView_IsPaneToggleButtonVisible;
                    xamlMember = xamlMember_61_NavigationView_IsPaneToggleButtonVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsPaneVisible":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_62_NavigationView_IsPaneVisible = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsPaneVisible","Boolean");
                    xamlMember_62_NavigationView_IsPaneVisible.SetIsDependencyProperty();
                    xamlMember_62_NavigationView_IsPaneVisible.Getter = get_62_NavigationView_IsPaneVisible;
                    xamlMember_62_NavigationView_IsPaneVisible.Setter = set_62_NavigationView_IsPaneVisible;
                    xamlMember = xamlMember_62_NavigationView_IsPaneVisible;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.IsTitleBarAutoPaddingEnabled":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_63_NavigationView_IsTitleBarAutoPaddingEnabled = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsTitleBarAutoPaddingEnabled","Boolean");
                    xamlMember_63_NavigationView_IsTitleBarAutoPaddingEnabled.SetIsDependencyProperty();
                    xamlMember_63_NavigationView_IsTitleBarAutoPaddingEnabled.Getter = get_63_NavigationView_IsTitleBarAutoPaddingEnabled;
                    xamlMember_63_NavigationView_IsTitleBarAutoPaddingEnabled.Setter = set_63_NavigationView_IsTitleBarAutoPaddingEnabled;
                    xamlMember = xamlMember_63_NavigationView_IsTitleBarAutoPaddingEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyle":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_64_NavigationView_MenuItemContainerStyle = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyle","Microsoft.UI.Xaml.Style");
                    xamlMember_64_NavigationView_MenuItemContainerStyle.SetIsDependencyProperty();
                    xamlMember_64_NavigationView_MenuItemContainerStyle.Getter = get_64_NavigationView_MenuItemContainerStyle;
                    xamlMember_64_NavigationView_MenuItemContainerStyle.Setter = set_64_NavigationView_MenuItemContainerStyle;
                    xamlMember = xamlMember_64_NavigationView_MenuItemContainerStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemContainerStyleSelector":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_65_NavigationView_MenuItemContainerStyleSelector = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MenuItemContainerStyleSelector","Microsoft.UI.Xaml.Controls.StyleSelector");
                    xamlMember_65_NavigationView_MenuItemContainerStyleSelector.SetIsDependencyProperty();
                    xamlMember_65_NavigationView_MenuItemContainerStyleSelector.Getter = get_65_NavigationView_MenuItemContainerStyleSelector;
                    xamlMember_65_NavigationView_MenuItemContainerStyleSelector.Setter = set_65_NavigationView_MenuItemContainerStyleSelector;
                    xamlMember = xamlMember_65_NavigationView_MenuItemContainerStyleSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplate":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_66_NavigationView_MenuItemTemplate = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MenuItemTemplate","Microsoft.UI.Xaml.DataTemplate");
                    xamlMember_66_NavigationView_MenuItemTemplate.SetIsDependencyProperty();
                    xamlMember_66_NavigationView_MenuItemTemplate.Getter = get_66_NavigationView_MenuItemTemplate;
                    xamlMember_66_NavigationView_MenuItemTemplate.Setter = set_66_NavigationView_MenuItemTemplate;
                    xamlMember = xamlMember_66_NavigationView_MenuItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemTemplateSelector":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_67_NavigationView_MenuItemTemplateSelector = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MenuItemTemplateSelector","Microsoft.UI.Xaml.Controls.DataTemplateSelector");
                    xamlMember_67_NavigationView_MenuItemTemplateSelector.SetIsDependencyProperty();
                    xamlMember_67_NavigationView_MenuItemTemplateSelector.Getter = get_67_NavigationView_MenuItemTemplateSelector;
                    xamlMember_67_NavigationView_MenuItemTemplateSelector.Setter = set_67_NavigationView_MenuItemTemplateSelector;
                    xamlMember = xamlMember_67_NavigationView_MenuItemTemplateSelector;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.MenuItemsSource":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_68_NavigationView_MenuItemsSource = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MenuItemsSource","Object");
                    xamlMember_68_NavigationView_MenuItemsSource.SetIsDependencyProperty();
                    xamlMember_68_NavigationView_MenuItemsSource.Getter = get_68_NavigationView_MenuItemsSource;
                    xamlMember_68_NavigationView_MenuItemsSource.Setter = set_68_NavigationView_MenuItemsSource;
                    xamlMember = xamlMember_68_NavigationView_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.OverflowLabelMode":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_69_NavigationView_OverflowLabelMode = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "OverflowLabelMode","Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode");
                    xamlMember_69_NavigationView_OverflowLabelMode.SetIsDependencyProperty();
                    xamlMember_69_NavigationView_OverflowLabelMode.Getter = get_69_NavigationView_OverflowLabelMode;
                    xamlMember_69_NavigationView_OverflowLabelMode.Setter = set_69_NavigationView_OverflowLabelMode;
                    xamlMember = xamlMember_69_NavigationView_OverflowLabelMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneCustomContent":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_70_NavigationView_PaneCustomContent = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PaneCustomContent","Microsoft.UI.Xaml.UIElement");
                    xamlMember_70_NavigationView_PaneCustomContent.SetIsDependencyProperty();
                    xamlMember_70_NavigationView_PaneCustomContent.Getter = get_70_NavigationView_PaneCustomContent;
                    xamlMember_70_NavigationView_PaneCustomContent.Setter = set_70_NavigationView_PaneCustomContent;
                    xamlMember = xamlMember_70_NavigationView_PaneCustomContent;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneFooter":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_71_NavigationView_PaneFooter = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PaneFooter","Microsoft.UI.Xaml.UIElement");
                    xamlMember_71_NavigationView_PaneFooter.SetIsDependencyProperty();
                    xamlMember_71_NavigationView_PaneFooter.Getter = get_71_NavigationView_PaneFooter;
                    xamlMember_71_NavigationView_PaneFooter.Setter = set_71_NavigationView_PaneFooter;
                    xamlMember = xamlMember_71_NavigationView_PaneFooter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneHeader":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_72_NavigationView_PaneHeader = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PaneHeader","Microsoft.UI.Xaml.UIElement");
                    xamlMember_72_NavigationView_PaneHeader.SetIsDependencyProperty();
                    xamlMember_72_NavigationView_PaneHeader.Getter = get_72_NavigationView_PaneHeader;
                    xamlMember_72_NavigationView_PaneHeader.Setter = set_72_NavigationView_PaneHeader;
                    xamlMember = xamlMember_72_NavigationView_PaneHeader;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneTitle":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_73_NavigationView_PaneTitle = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PaneTitle","String");
                    xamlMember_73_NavigationView_PaneTitle.SetIsDependencyProperty();
                    xamlMember_73_NavigationView_PaneTitle.Getter = get_73_NavigationView_PaneTitle;
                    xamlMember_73_NavigationView_PaneTitle.Setter = set_73_NavigationView_PaneTitle;
                    xamlMember = xamlMember_73_NavigationView_PaneTitle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.PaneToggleButtonStyle":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_74_NavigationView_PaneToggleButtonStyle = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PaneToggleButtonStyle","Microsoft.UI.Xaml.Style");
                    xamlMember_74_NavigationView_PaneToggleButtonStyle.SetIsDependencyProperty();
                    xamlMember_74_NavigationView_PaneToggleButtonStyle.Getter = get_74_NavigationView_PaneToggleButtonStyle;
                    xamlMember_74_NavigationView_PaneToggleButtonStyle.Setter = set_74_NavigationView_PaneToggleButtonStyle;
                    xamlMember = xamlMember_74_NavigationView_PaneToggleButtonStyle;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectedItem":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_75_NavigationView_SelectedItem = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "SelectedItem","Object");
                    xamlMember_75_NavigationView_SelectedItem.SetIsDependencyProperty();
                    xamlMember_75_NavigationView_SelectedItem.Getter = get_75_NavigationView_SelectedItem;
                    xamlMember_75_NavigationView_SelectedItem.Setter = set_75_NavigationView_SelectedItem;
                    xamlMember = xamlMember_75_NavigationView_SelectedItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SelectionFollowsFocus":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_76_NavigationView_SelectionFollowsFocus = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "SelectionFollowsFocus","Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus");
                    xamlMember_76_NavigationView_SelectionFollowsFocus.SetIsDependencyProperty();
                    xamlMember_76_NavigationView_SelectionFollowsFocus.Getter = get_76_NavigationView_SelectionFollowsFocus;
                    xamlMember_76_NavigationView_SelectionFollowsFocus.Setter = set_76_NavigationView_SelectionFollowsFocus;
                    xamlMember = xamlMember_76_NavigationView_SelectionFollowsFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.SettingsItem":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_77_NavigationView_SettingsItem = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "SettingsItem","Object");
                    xamlMember_77_NavigationView_SettingsItem.SetIsDependencyProperty();
                    xamlMember_77_NavigationView_SettingsItem.Getter = get_77_NavigationView_SettingsItem;
                    xamlMember_77_NavigationView_SettingsItem.SetIsReadOnly();
                    xamlMember = xamlMember_77_NavigationView_SettingsItem;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.ShoulderNavigationEnabled":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_78_NavigationView_ShoulderNavigationEnabled = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ShoulderNavigationEnabled","Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled");
                    xamlMember_78_NavigationView_ShoulderNavigationEnabled.SetIsDependencyProperty();
                    xamlMember_78_NavigationView_ShoulderNavigationEnabled.Getter = get_78_NavigationView_ShoulderNavigationEnabled;
                    xamlMember_78_NavigationView_ShoulderNavigationEnabled.Setter = set_78_NavigationView_ShoulderNavigationEnabled;
                    xamlMember = xamlMember_78_NavigationView_ShoulderNavigationEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationView.TemplateSettings":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationView");
                    var xamlMember_79_NavigationView_TemplateSettings = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "TemplateSettings","Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings");
                    xamlMember_79_NavigationView_TemplateSettings.SetIsDependencyProperty();
                    xamlMember_79_NavigationView_TemplateSettings.Getter = get_79_NavigationView_TemplateSettings;
                    xamlMember_79_NavigationView_TemplateSettings.SetIsReadOnly();
                    xamlMember = xamlMember_79_NavigationView_TemplateSettings;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.Icon":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_80_NavigationViewItem_Icon = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Icon","Microsoft.UI.Xaml.Controls.IconElement");
                    xamlMember_80_NavigationViewItem_Icon.SetIsDependencyProperty();
                    xamlMember_80_NavigationViewItem_Icon.Getter = get_80_NavigationViewItem_Icon;
                    xamlMember_80_NavigationViewItem_Icon.Setter = set_80_NavigationViewItem_Icon;
                    xamlMember = xamlMember_80_NavigationViewItem_Icon;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.CompactPaneLength":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_81_NavigationViewItem_CompactPaneLength = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CompactPaneLength","Double");
                    xamlMember_81_NavigationViewItem_CompactPaneLength.SetIsDependencyProperty();
                    xamlMember_81_NavigationViewItem_CompactPaneLength.Getter = get_81_NavigationViewItem_CompactPaneLength;
                    xamlMember_81_NavigationViewItem_CompactPaneLength.SetIsReadOnly();
                    xamlMember = xamlMember_81_NavigationViewItem_CompactPaneLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.HasUnrealizedChildren":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_82_NavigationViewItem_HasUnrealizedChildren = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren","Boolean");
                    xamlMember_82_NavigationViewItem_HasUnrealizedChildren.SetIsDependencyProperty();
                    xamlMember_82_NavigationViewItem_HasUnrealizedChildren.Getter = get_82_NavigationViewItem_HasUnrealizedChildren;
                    xamlMember_82_NavigationViewItem_HasUnrealizedChildren.Setter = set_82_NavigationViewItem_HasUnrealizedChildren;
                    xamlMember = xamlMember_82_NavigationViewItem_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.InfoBadge":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_83_NavigationViewItem_InfoBadge = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "InfoBadge","Microsoft.UI.Xaml.Controls.InfoBadge");
                    xamlMember_83_NavigationViewItem_InfoBadge.SetIsDependencyProperty();
                    xamlMember_83_NavigationViewItem_InfoBadge.Getter = get_83_NavigationViewItem_InfoBadge;
                    xamlMember_83_NavigationViewItem_InfoBadge.Setter = set_83_NavigationViewItem_InfoBadge;
                    xamlMember = xamlMember_83_NavigationViewItem_InfoBadge;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsChildSelected":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_84_NavigationViewItem_IsChildSelected = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsChildSelected","Boolean");
                    xamlMember_84_NavigationViewItem_IsChildSelected.SetIsDependencyProperty();
                    xamlMember_84_NavigationViewItem_IsChildSelected.Getter = get_84_NavigationViewItem_IsChildSelected;
                    xamlMember_84_NavigationViewItem_IsChildSelected.Setter = set_84_NavigationViewItem_IsChildSelected;
                    xamlMember = xamlMember_84_NavigationViewItem_IsChildSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.IsExpanded":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_85_NavigationViewItem_IsExpanded = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsExpanded","Boolean");
                    xamlMember_85_NavigationViewItem_IsExpanded.SetIsDependencyProperty();
                    xamlMember_85_NavigationViewItem_IsExpanded.Getter = get_85_NavigationViewItem_IsExpanded;
                    xamlMember_85_NavigationViewItem_IsExpanded.Setter = set_85_NavigationViewItem_IsExpanded;
                    xamlMember = xamlMember_85_NavigationViewItem_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItems":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_86_NavigationViewItem_MenuItems = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MenuItems","System.Collections.Generic.IList`1<Object>");
                    xamlMember_86_NavigationViewItem_MenuItems.SetIsDependencyProperty();
                    xamlMember_86_NavigationViewItem_MenuItems.Getter = get_86_NavigationViewItem_MenuItems;
                    xamlMember_86_NavigationViewItem_MenuItems.SetIsReadOnly();
                    xamlMember = xamlMember_86_NavigationViewItem_MenuItems;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.MenuItemsSource":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_87_NavigationViewItem_MenuItemsSource = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MenuItemsSource","Object");
                    xamlMember_87_NavigationViewItem_MenuItemsSource.SetIsDependencyProperty();
                    xamlMember_87_NavigationViewItem_MenuItemsSource.Getter = get_87_NavigationViewItem_MenuItemsSource;
                    xamlMember_87_NavigationViewItem_MenuItemsSource.Setter = set_87_NavigationViewItem_MenuItemsSource;
                    xamlMember = xamlMember_87_NavigationViewItem_MenuItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItem.SelectsOnInvoked":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItem");
                    var xamlMember_88_NavigationViewItem_SelectsOnInvoked = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "SelectsOnInvoked","Boolean");
                    xamlMember_88_NavigationViewItem_SelectsOnInvoked.SetIsDependencyProperty();
                    xamlMember_88_NavigationViewItem_SelectsOnInvoked.Getter = get_88_NavigationViewItem_SelectsOnInvoked;
                    xamlMember_88_NavigationViewItem_SelectsOnInvoked.Setter = set_88_NavigationViewItem_SelectsOnInvoked;
                    xamlMember = xamlMember_88_NavigationViewItem_SelectsOnInvoked;
                    break;
                case "Microsoft.UI.Xaml.Controls.NavigationViewItemBase.IsSelected":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase");
                    var xamlMember_89_NavigationViewItemBase_IsSelected = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsSelected","Boolean");
                    xamlMember_89_NavigationViewItemBase_IsSelected.SetIsDependencyProperty();
                    xamlMember_89_NavigationViewItemBase_IsSelected.Getter = get_89_NavigationViewItemBase_IsSelected;
                    xamlMember_89_NavigationViewItemBase_IsSelected.Setter = set_89_NavigationViewItemBase_IsSelected;
                    xamlMember = xamlMember_89_NavigationViewItemBase_IsSelected;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CanGoBack":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    var xamlMember_90_WebView2_CanGoBack = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CanGoBack","Boolean");
                    xamlMember_90_WebView2_CanGoBack.SetIsDependencyProperty();
                    xamlMember_90_WebView2_CanGoBack.Getter = get_90_WebView2_CanGoBack;
                    xamlMember_90_WebView2_CanGoBack.Setter = set_90_WebView2_CanGoBack;
                    xamlMember = xamlMember_90_WebView2_CanGoBack;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CanGoForward":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    var xamlMember_91_WebView2_CanGoForward = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CanGoForward","Boolean");
                    xamlMember_91_WebView2_CanGoForward.SetIsDependencyProperty();
                    xamlMember_91_WebView2_CanGoForward.Getter = get_91_WebView2_CanGoForward;
                    xamlMember_91_WebView2_CanGoForward.Setter = set_91_WebView2_CanGoForward;
                    xamlMember = xamlMember_91_WebView2_CanGoForward;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.CoreWebView2":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    var xamlMember_92_WebView2_CoreWebView2 = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CoreWebView2","Microsoft.Web.WebView2.Core.CoreWebView2");
                    xamlMember_92_WebView2_CoreWebView2.Getter = get_92_WebView2_CoreWebView2;
                    xamlMember_92_WebView2_CoreWebView2.SetIsReadOnly();
                    xamlMember = xamlMember_92_WebView2_CoreWebView2;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.DefaultBackgroundColor":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    var xamlMember_93_WebView2_DefaultBackgroundColor = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "DefaultBackgroundColor","Windows.UI.Color");
                    xamlMember_93_WebView2_DefaultBackgroundColor.SetIsDependencyProperty();
                    xamlMember_93_WebView2_DefaultBackgroundColor.Getter = get_93_WebView2_DefaultBackgroundColor;
                    xamlMember_93_WebView2_DefaultBackgroundColor.Setter = set_93_WebView2_DefaultBackgroundColor;
                    xamlMember = xamlMember_93_WebView2_DefaultBackgroundColor;
                    break;
                case "Microsoft.UI.Xaml.Controls.WebView2.Source":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.WebView2");
                    var xamlMember_94_WebView2_Source = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Source","System.Uri");
                    xamlMember_94_WebView2_Source.SetIsDependencyProperty();
                    xamlMember_94_WebView2_Source.Getter = get_94_WebView2_Source;
                    xamlMember_94_WebView2_Source.Setter = set_94_WebView2_Source;
                    xamlMember = xamlMember_94_WebView2_Source;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    var xamlMember_95_ItemsRepeater_ItemTemplate = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ItemTemplate","Object");
                    xamlMember_95_ItemsRepeater_ItemTemplate.SetIsDependencyProperty();
                    xamlMember_95_ItemsRepeater_ItemTemplate.Getter = get_95_ItemsRepeater_ItemTemplate;
                    xamlMember_95_ItemsRepeater_ItemTemplate.Setter = set_95_ItemsRepeater_ItemTemplate;
                    xamlMember = xamlMember_95_ItemsRepeater_ItemTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Layout":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    var xamlMember_96_ItemsRepeater_Layout = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Layout","Microsoft.UI.Xaml.Controls.Layout");
                    xamlMember_96_ItemsRepeater_Layout.SetIsDependencyProperty();
                    xamlMember_96_ItemsRepeater_Layout.Getter = get_96_ItemsRepeater_Layout;
                    xamlMember_96_ItemsRepeater_Layout.Setter = set_96_ItemsRepeater_Layout;
                    xamlMember = xamlMember_96_ItemsRepeater_Layout;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.Background":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    var xamlMember_97_ItemsRepeater_Background = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Background","Microsoft.UI.Xaml.Media.Brush");
                    xamlMember_97_ItemsRepeater_Background.SetIsDependencyProperty();
                    xamlMember_97_ItemsRepeater_Background.Getter = get_97_ItemsRepeater_Background;
                    xamlMember_97_ItemsRepeater_Background.Setter = set_97_ItemsRepeater_Background;
                    xamlMember = xamlMember_97_ItemsRepeater_Background;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.HorizontalCacheLength":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    var xamlMember_98_ItemsRepeater_HorizontalCacheLength = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HorizontalCacheLength","Double");
                    xamlMember_98_ItemsRepeater_HorizontalCacheLength.SetIsDependencyProperty();
                    xamlMember_98_ItemsRepeater_HorizontalCacheLength.Getter = get_98_ItemsRepeater_HorizontalCacheLength;
                    xamlMember_98_ItemsRepeater_HorizontalCacheLength.Setter = set_98_ItemsRepeater_HorizontalCacheLength;
                    xamlMember = xamlMember_98_ItemsRepeater_HorizontalCacheLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTransitionProvider":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    var xamlMember_99_ItemsRepeater_ItemTransitionProvider = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ItemTransitionProvider","Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider");
                    xamlMember_99_ItemsRepeater_ItemTransitionProvider.SetIsDependencyProperty();
                    xamlMember_99_ItemsRepeater_ItemTransitionProvider.Getter = get_99_ItemsRepeater_ItemTransitionProvider;
                    xamlMember_99_ItemsRepeater_ItemTransitionProvider.Setter = set_99_ItemsRepeater_ItemTransitionProvider;
                    xamlMember = xamlMember_99_ItemsRepeater_ItemTransitionProvider;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSource":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    var xamlMember_100_ItemsRepeater_ItemsSource = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ItemsSource","Object");
                    xamlMember_100_ItemsRepeater_ItemsSource.SetIsDependencyProperty();
                    xamlMember_100_ItemsRepeater_ItemsSource.Getter = get_100_ItemsRepeater_ItemsSource;
                    xamlMember_100_ItemsRepeater_ItemsSource.Setter = set_100_ItemsRepeater_ItemsSource;
                    xamlMember = xamlMember_100_ItemsRepeater_ItemsSource;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSourceView":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    var xamlMember_101_ItemsRepeater_ItemsSourceView = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ItemsSourceView","Microsoft.UI.Xaml.Controls.ItemsSourceView");
                    xamlMember_101_ItemsRepeater_ItemsSourceView.Getter = get_101_ItemsRepeater_ItemsSourceView;
                    xamlMember_101_ItemsRepeater_ItemsSourceView.SetIsReadOnly();
                    xamlMember = xamlMember_101_ItemsRepeater_ItemsSourceView;
                    break;
                case "Microsoft.UI.Xaml.Controls.ItemsRepeater.VerticalCacheLength":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ItemsRepeater");
                    var xamlMember_102_ItemsRepeater_VerticalCacheLength = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "VerticalCacheLength","Double");
                    xamlMember_102_ItemsRepeater_VerticalCacheLength.SetIsDependencyProperty();
                    xamlMember_102_ItemsRepeater_VerticalCacheLength.Getter = get_102_ItemsRepeater_VerticalCacheLength;
                    xamlMember_102_ItemsRepeater_VerticalCacheLength.Setter = set_102_ItemsRepeater_VerticalCacheLength;
                    xamlMember = xamlMember_102_ItemsRepeater_VerticalCacheLength;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinItemWidth":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    var xamlMember_103_UniformGridLayout_MinItemWidth = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MinItemWidth","Double");
                    xamlMember_103_UniformGridLayout_MinItemWidth.SetIsDependencyProperty();
                    xamlMember_103_UniformGridLayout_MinItemWidth.Getter = get_103_UniformGridLayout_MinItemWidth;
                    xamlMember_103_UniformGridLayout_MinItemWidth.Setter = set_103_UniformGridLayout_MinItemWidth;
                    xamlMember = xamlMember_103_UniformGridLayout_MinItemWidth;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinItemHeight":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    var xamlMember_104_UniformGridLayout_MinItemHeight = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MinItemHeight","Double");
                    xamlMember_104_UniformGridLayout_MinItemHeight.SetIsDependencyProperty();
                    xamlMember_104_UniformGridLayout_MinItemHeight.Getter = get_104_UniformGridLayout_MinItemHeight;
                    xamlMember_104_UniformGridLayout_MinItemHeight.Setter = set_104_UniformGridLayout_MinItemHeight;
                    xamlMember = xamlMember_104_UniformGridLayout_MinItemHeight;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinColumnSpacing":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    var xamlMember_105_UniformGridLayout_MinColumnSpacing = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MinColumnSpacing","Double");
                    xamlMember_105_UniformGridLayout_MinColumnSpacing.SetIsDependencyProperty();
                    xamlMember_105_UniformGridLayout_MinColumnSpacing.Getter = get_105_UniformGridLayout_MinColumnSpacing;
                    xamlMember_105_UniformGridLayout_MinColumnSpacing.Setter = set_105_UniformGridLayout_MinColumnSpacing;
                    xamlMember = xamlMember_105_UniformGridLayout_MinColumnSpacing;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MinRowSpacing":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    var xamlMember_106_UniformGridLayout_MinRowSpacing = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MinRowSpacing","Double");
                    xamlMember_106_UniformGridLayout_MinRowSpacing.SetIsDependencyProperty();
                    xamlMember_106_UniformGridLayout_MinRowSpacing.Getter = get_106_UniformGridLayout_MinRowSpacing;
                    xamlMember_106_UniformGridLayout_MinRowSpacing.Setter = set_106_UniformGridLayout_MinRowSpacing;
                    xamlMember = xamlMember_106_UniformGridLayout_MinRowSpacing;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.ItemsJustification":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    var xamlMember_107_UniformGridLayout_ItemsJustification = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ItemsJustification","Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification");
                    xamlMember_107_UniformGridLayout_ItemsJustification.SetIsDependencyProperty();
                    xamlMember_107_UniformGridLayout_ItemsJustification.Getter = get_107_UniformGridLayout_ItemsJustification;
                    xamlMember_107_UniformGridLayout_ItemsJustification.Setter = set_107_UniformGridLayout_ItemsJustification;
                    xamlMember = xamlMember_107_UniformGridLayout_ItemsJustification;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.ItemsStretch":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    var xamlMember_108_UniformGridLayout_ItemsStretch = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ItemsStretch","Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch");
                    xamlMember_108_UniformGridLayout_ItemsStretch.SetIsDependencyProperty();
                    xamlMember_108_UniformGridLayout_ItemsStretch.Getter = get_108_UniformGridLayout_ItemsStretch;
                    xamlMember_108_UniformGridLayout_ItemsStretch.Setter = set_108_UniformGridLayout_ItemsStretch;
                    xamlMember = xamlMember_108_UniformGridLayout_ItemsStretch;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.MaximumRowsOrColumns":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    var xamlMember_109_UniformGridLayout_MaximumRowsOrColumns = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "MaximumRowsOrColumns","Int32");
                    xamlMember_109_UniformGridLayout_MaximumRowsOrColumns.SetIsDependencyProperty();
                    xamlMember_109_UniformGridLayout_MaximumRowsOrColumns.Getter = get_109_UniformGridLayout_MaximumRowsOrColumns;
                    xamlMember_109_UniformGridLayout_MaximumRowsOrColumns.Setter = set_109_UniformGridLayout_MaximumRowsOrColumns;
                    xamlMember = xamlMember_109_UniformGridLayout_MaximumRowsOrColumns;
                    break;
                case "Microsoft.UI.Xaml.Controls.UniformGridLayout.Orientation":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UniformGridLayout");
                    var xamlMember_110_UniformGridLayout_Orientation = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Orientation","Microsoft.UI.Xaml.Controls.Orientation");
                    xamlMember_110_UniformGridLayout_Orientation.SetIsDependencyProperty();
                    xamlMember_110_UniformGridLayout_Orientation.Getter = get_110_UniformGridLayout_Orientation;
                    xamlMember_110_UniformGridLayout_Orientation.Setter = set_110_UniformGridLayout_Orientation;
                    xamlMember = xamlMember_110_UniformGridLayout_Orientation;
                    break;
                case "Microsoft.UI.Xaml.Controls.Layout.IndexBasedLayoutOrientation":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout");
                    var xamlMember_111_Layout_IndexBasedLayoutOrientation = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IndexBasedLayoutOrientation","Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation");
                    xamlMember_111_Layout_IndexBasedLayoutOrientation.Getter = get_111_Layout_IndexBasedLayoutOrientation;
                    xamlMember_111_Layout_IndexBasedLayoutOrientation.SetIsReadOnly();
                    xamlMember = xamlMember_111_Layout_IndexBasedLayoutOrientation;
                    break;
                case "Sellaren.WinUI.WrapPanel.HorizontalSpacing":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.WrapPanel");
                    var xamlMember_112_WrapPanel_HorizontalSpacing = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HorizontalSpacing","Double");
                    xamlMember_112_WrapPanel_HorizontalSpacing.Getter = get_112_WrapPanel_HorizontalSpacing;
                    xamlMember_112_WrapPanel_HorizontalSpacing.Setter = set_112_WrapPanel_HorizontalSpacing;
                    xamlMember = xamlMember_112_WrapPanel_HorizontalSpacing;
                    break;
                case "Sellaren.WinUI.WrapPanel.VerticalSpacing":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.WrapPanel");
                    var xamlMember_113_WrapPanel_VerticalSpacing = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "VerticalSpacing","Double");
                    xamlMember_113_WrapPanel_VerticalSpacing.Getter = get_113_WrapPanel_VerticalSpacing;
                    xamlMember_113_WrapPanel_VerticalSpacing.Setter = set_113_WrapPanel_VerticalSpacing;
                    xamlMember = xamlMember_113_WrapPanel_VerticalSpacing;
                    break;
                case "Sellaren.WinUI.Controls.LampGridView.ShownGrid":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.LampGridView");
                    var xamlMember_114_LampGridView_ShownGrid = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ShownGrid","Sellaren.Cabinet.LampGrid");
                    xamlMember_114_LampGridView_ShownGrid.Getter = get_114_LampGridView_ShownGrid;
                    xamlMember_114_LampGridView_ShownGrid.SetIsReadOnly();
                    xamlMember = xamlMember_114_LampGridView_ShownGrid;
                    break;
                case "Sellaren.WinUI.Controls.LampGridView.CellCount":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Sellaren.WinUI.Controls.LampGridView");
                    var xamlMember_115_LampGridView_CellCount = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "CellCount","Int32");
                    xamlMember_115_LampGridView_CellCount.Getter = get_115_LampGridView_CellCount;
                    xamlMember_115_LampGridView_CellCount.SetIsReadOnly();
                    xamlMember = xamlMember_115_LampGridView_CellCount;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SpinButtonPlacementMode":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_116_NumberBox_SpinButtonPlacementMode = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "SpinButtonPlacementMode","Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode");
                    xamlMember_116_NumberBox_SpinButtonPlacementMode.SetIsDependencyProperty();
                    xamlMember_116_NumberBox_SpinButtonPlacementMode.Getter = get_116_NumberBox_SpinButtonPlacementMode;
                    xamlMember_116_NumberBox_SpinButtonPlacementMode.Setter = set_116_NumberBox_SpinButtonPlacementMode;
                    xamlMember = xamlMember_116_NumberBox_SpinButtonPlacementMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.AcceptsExpression":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_117_NumberBox_AcceptsExpression = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "AcceptsExpression","Boolean");
                    xamlMember_117_NumberBox_AcceptsExpression.SetIsDependencyProperty();
                    xamlMember_117_NumberBox_AcceptsExpression.Getter = get_117_NumberBox_AcceptsExpression;
                    xamlMember_117_NumberBox_AcceptsExpression.Setter = set_117_NumberBox_AcceptsExpression;
                    xamlMember = xamlMember_117_NumberBox_AcceptsExpression;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Description":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_118_NumberBox_Description = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Description","Object");
                    xamlMember_118_NumberBox_Description.SetIsDependencyProperty();
                    xamlMember_118_NumberBox_Description.Getter = get_118_NumberBox_Description;
                    xamlMember_118_NumberBox_Description.Setter = set_118_NumberBox_Description;
                    xamlMember = xamlMember_118_NumberBox_Description;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Header":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_119_NumberBox_Header = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Header","Object");
                    xamlMember_119_NumberBox_Header.SetIsDependencyProperty();
                    xamlMember_119_NumberBox_Header.Getter = get_119_NumberBox_Header;
                    xamlMember_119_NumberBox_Header.Setter = set_119_NumberBox_Header;
                    xamlMember = xamlMember_119_NumberBox_Header;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.HeaderTemplate":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_120_NumberBox_HeaderTemplate = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HeaderTemplate","Microsoft.UI.Xaml.DataTemplate");
                    xamlMember_120_NumberBox_HeaderTemplate.SetIsDependencyProperty();
                    xamlMember_120_NumberBox_HeaderTemplate.Getter = get_120_NumberBox_HeaderTemplate;
                    xamlMember_120_NumberBox_HeaderTemplate.Setter = set_120_NumberBox_HeaderTemplate;
                    xamlMember = xamlMember_120_NumberBox_HeaderTemplate;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.IsWrapEnabled":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_121_NumberBox_IsWrapEnabled = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsWrapEnabled","Boolean");
                    xamlMember_121_NumberBox_IsWrapEnabled.SetIsDependencyProperty();
                    xamlMember_121_NumberBox_IsWrapEnabled.Getter = get_121_NumberBox_IsWrapEnabled;
                    xamlMember_121_NumberBox_IsWrapEnabled.Setter = set_121_NumberBox_IsWrapEnabled;
                    xamlMember = xamlMember_121_NumberBox_IsWrapEnabled;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.LargeChange":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_122_NumberBox_LargeChange = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "LargeChange","Double");
                    xamlMember_122_NumberBox_LargeChange.SetIsDependencyProperty();
                    xamlMember_122_NumberBox_LargeChange.Getter = get_122_NumberBox_LargeChange;
                    xamlMember_122_NumberBox_LargeChange.Setter = set_122_NumberBox_LargeChange;
                    xamlMember = xamlMember_122_NumberBox_LargeChange;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Maximum":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_123_NumberBox_Maximum = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Maximum","Double");
                    xamlMember_123_NumberBox_Maximum.SetIsDependencyProperty();
                    xamlMember_123_NumberBox_Maximum.Getter = get_123_NumberBox_Maximum;
                    xamlMember_123_NumberBox_Maximum.Setter = set_123_NumberBox_Maximum;
                    xamlMember = xamlMember_123_NumberBox_Maximum;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Minimum":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_124_NumberBox_Minimum = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Minimum","Double");
                    xamlMember_124_NumberBox_Minimum.SetIsDependencyProperty();
                    xamlMember_124_NumberBox_Minimum.Getter = get_124_NumberBox_Minimum;
                    xamlMember_124_NumberBox_Minimum.Setter = set_124_NumberBox_Minimum;
                    xamlMember = xamlMember_124_NumberBox_Minimum;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.NumberFormatter":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_125_NumberBox_NumberFormatter = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "NumberFormatter","Windows.Globalization.NumberFormatting.INumberFormatter2");
                    xamlMember_125_NumberBox_NumberFormatter.SetIsDependencyProperty();
                    xamlMember_125_NumberBox_NumberFormatter.Getter = get_125_NumberBox_NumberFormatter;
                    xamlMember_125_NumberBox_NumberFormatter.Setter = set_125_NumberBox_NumberFormatter;
                    xamlMember = xamlMember_125_NumberBox_NumberFormatter;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.PlaceholderText":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_126_NumberBox_PlaceholderText = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PlaceholderText","String");
                    xamlMember_126_NumberBox_PlaceholderText.SetIsDependencyProperty();
                    xamlMember_126_NumberBox_PlaceholderText.Getter = get_126_NumberBox_PlaceholderText;
                    xamlMember_126_NumberBox_PlaceholderText.Setter = set_126_NumberBox_PlaceholderText;
                    xamlMember = xamlMember_126_NumberBox_PlaceholderText;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.PreventKeyboardDisplayOnProgrammaticFocus":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_127_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "PreventKeyboardDisplayOnProgrammaticFocus","Boolean");
                    xamlMember_127_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus.SetIsDependencyProperty();
                    xamlMember_127_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus.Getter = get_127_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    xamlMember_127_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus.Setter = set_127_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    xamlMember = xamlMember_127_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionFlyout":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_128_NumberBox_SelectionFlyout = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "SelectionFlyout","Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase");
                    xamlMember_128_NumberBox_SelectionFlyout.SetIsDependencyProperty();
                    xamlMember_128_NumberBox_SelectionFlyout.Getter = get_128_NumberBox_SelectionFlyout;
                    xamlMember_128_NumberBox_SelectionFlyout.Setter = set_128_NumberBox_SelectionFlyout;
                    xamlMember = xamlMember_128_NumberBox_SelectionFlyout;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SelectionHighlightColor":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_129_NumberBox_SelectionHighlightColor = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "SelectionHighlightColor","Microsoft.UI.Xaml.Media.SolidColorBrush");
                    xamlMember_129_NumberBox_SelectionHighlightColor.SetIsDependencyProperty();
                    xamlMember_129_NumberBox_SelectionHighlightColor.Getter = get_129_NumberBox_SelectionHighlightColor;
                    xamlMember_129_NumberBox_SelectionHighlightColor.Setter = set_129_NumberBox_SelectionHighlightColor;
                    xamlMember = xamlMember_129_NumberBox_SelectionHighlightColor;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.SmallChange":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_130_NumberBox_SmallChange = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "SmallChange","Double");
                    xamlMember_130_NumberBox_SmallChange.SetIsDependencyProperty();
                    xamlMember_130_NumberBox_SmallChange.Getter = get_130_NumberBox_SmallChange;
                    xamlMember_130_NumberBox_SmallChange.Setter = set_130_NumberBox_SmallChange;
                    xamlMember = xamlMember_130_NumberBox_SmallChange;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Text":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_131_NumberBox_Text = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Text","String");
                    xamlMember_131_NumberBox_Text.SetIsDependencyProperty();
                    xamlMember_131_NumberBox_Text.Getter = get_131_NumberBox_Text;
                    xamlMember_131_NumberBox_Text.Setter = set_131_NumberBox_Text;
                    xamlMember = xamlMember_131_NumberBox_Text;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.TextReadingOrder":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_132_NumberBox_TextReadingOrder = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "TextReadingOrder","Microsoft.UI.Xaml.TextReadingOrder");
                    xamlMember_132_NumberBox_TextReadingOrder.SetIsDependencyProperty();
                    xamlMember_132_NumberBox_TextReadingOrder.Getter = get_132_NumberBox_TextReadingOrder;
                    xamlMember_132_NumberBox_TextReadingOrder.Setter = set_132_NumberBox_TextReadingOrder;
                    xamlMember = xamlMember_132_NumberBox_TextReadingOrder;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.ValidationMode":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_133_NumberBox_ValidationMode = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "ValidationMode","Microsoft.UI.Xaml.Controls.NumberBoxValidationMode");
                    xamlMember_133_NumberBox_ValidationMode.SetIsDependencyProperty();
                    xamlMember_133_NumberBox_ValidationMode.Getter = get_133_NumberBox_ValidationMode;
                    xamlMember_133_NumberBox_ValidationMode.Setter = set_133_NumberBox_ValidationMode;
                    xamlMember = xamlMember_133_NumberBox_ValidationMode;
                    break;
                case "Microsoft.UI.Xaml.Controls.NumberBox.Value":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NumberBox");
                    var xamlMember_134_NumberBox_Value = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Value","Double");
                    xamlMember_134_NumberBox_Value.SetIsDependencyProperty();
                    xamlMember_134_NumberBox_Value.Getter = get_134_NumberBox_Value;
                    xamlMember_134_NumberBox_Value.Setter = set_134_NumberBox_Value;
                    xamlMember = xamlMember_134_NumberBox_Value;
                    break;
                case "Microsoft.UI.Xaml.Controls.MenuBar.Items":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MenuBar");
                    var xamlMember_135_MenuBar_Items = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Items","System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.MenuBarItem>");
                    xamlMember_135_MenuBar_Items.SetIsDependencyProperty();
                    xamlMember_135_MenuBar_Items.Getter = get_135_MenuBar_Items;
                    xamlMember_135_MenuBar_Items.SetIsReadOnly();
                    xamlMember = xamlMember_135_MenuBar_Items;
                    break;
                case "Microsoft.UI.Xaml.Controls.MenuBarItem.Items":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MenuBarItem");
                    var xamlMember_136_MenuBarItem_Items = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Items","System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase>");
                    xamlMember_136_MenuBarItem_Items.SetIsDependencyProperty();
                    xamlMember_136_MenuBarItem_Items.Getter = get_136_MenuBarItem_Items;
                    xamlMember_136_MenuBarItem_Items.SetIsReadOnly();
                    xamlMember = xamlMember_136_MenuBarItem_Items;
                    break;
                case "Microsoft.UI.Xaml.Controls.MenuBarItem.Title":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.MenuBarItem");
                    var xamlMember_137_MenuBarItem_Title = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Title","String");
                    xamlMember_137_MenuBarItem_Title.SetIsDependencyProperty();
                    xamlMember_137_MenuBarItem_Title.Getter = get_137_MenuBarItem_Title;
                    xamlMember_137_MenuBarItem_Title.Setter = set_137_MenuBarItem_Title;
                    xamlMember = xamlMember_137_MenuBarItem_Title;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    var xamlMember_138_TreeViewNode_Children = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Children","System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember_138_TreeViewNode_Children.Getter = get_138_TreeViewNode_Children;
                    xamlMember_138_TreeViewNode_Children.SetIsReadOnly();
                    xamlMember = xamlMember_138_TreeViewNode_Children;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    var xamlMember_139_TreeViewNode_Content = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Content","Object");
                    xamlMember_139_TreeViewNode_Content.SetIsDependencyProperty();
                    xamlMember_139_TreeViewNode_Content.Getter = get_139_TreeViewNode_Content;
                    xamlMember_139_TreeViewNode_Content.Setter = set_139_TreeViewNode_Content;
                    xamlMember = xamlMember_139_TreeViewNode_Content;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    var xamlMember_140_TreeViewNode_Depth = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Depth","Int32");
                    xamlMember_140_TreeViewNode_Depth.SetIsDependencyProperty();
                    xamlMember_140_TreeViewNode_Depth.Getter = get_140_TreeViewNode_Depth;
                    xamlMember_140_TreeViewNode_Depth.SetIsReadOnly();
                    xamlMember = xamlMember_140_TreeViewNode_Depth;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    var xamlMember_141_TreeViewNode_HasChildren = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HasChildren","Boolean");
                    xamlMember_141_TreeViewNode_HasChildren.SetIsDependencyProperty();
                    xamlMember_141_TreeViewNode_HasChildren.Getter = get_141_TreeViewNode_HasChildren;
                    xamlMember_141_TreeViewNode_HasChildren.SetIsReadOnly();
                    xamlMember = xamlMember_141_TreeViewNode_HasChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    var xamlMember_142_TreeViewNode_HasUnrealizedChildren = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren","Boolean");
                    xamlMember_142_TreeViewNode_HasUnrealizedChildren.Getter = get_142_TreeViewNode_HasUnrealizedChildren;
                    xamlMember_142_TreeViewNode_HasUnrealizedChildren.Setter = set_142_TreeViewNode_HasUnrealizedChildren;
                    xamlMember = xamlMember_142_TreeViewNode_HasUnrealizedChildren;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    var xamlMember_143_TreeViewNode_IsExpanded = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "IsExpanded","Boolean");
                    xamlMember_143_TreeViewNode_IsExpanded.SetIsDependencyProperty();
                    xamlMember_143_TreeViewNode_IsExpanded.Getter = get_143_TreeViewNode_IsExpanded;
                    xamlMember_143_TreeViewNode_IsExpanded.Setter = set_143_TreeViewNode_IsExpanded;
                    xamlMember = xamlMember_143_TreeViewNode_IsExpanded;
                    break;
                case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                    _ = (global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    var xamlMember_144_TreeViewNode_Parent = new global::Sellaren.WinUI.Sellaren_WinUI_XamlTypeInfo.XamlMember(this, "Parent","Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember_144_TreeViewNode_Parent.Getter = get_144_TreeViewNode_Parent;
                    xamlMember_144_TreeViewNode_Parent.SetIsReadOnly();
                    xamlMember = xamlMember_144_TreeViewNode_Parent;
                    break;
            }
            return xamlMember!;
        }
    }
}
#pragma warning restore 1591
