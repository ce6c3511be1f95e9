namespace NorraVio.WinUI.NorraVio_WinUI_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider lXamlControlsXamlMetaDataProvider = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(lXamlControlsXamlMetaDataProvider);
                    _otherProviders = otherProviders;
                }
                return _otherProviders;
            }
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType foundXamlType = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmp in OtherProviders)
            {
                xamlType = xmp.GetXamlType(typeName);
                if (xamlType != null)
                {
                   if (xamlType.IsConstructible)
                   {
                     return xamlType;
                   }
                   foundXamlType = xamlType;
                }
            }
            return foundXamlType;
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType foundXamlType = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmp in OtherProviders)
            {
                xamlType = xmp.GetXamlType(type);
                if (xamlType != null)
                {
                   if (xamlType.IsConstructible)
                   {
                     return xamlType;
                   }
                   foundXamlType = xamlType;
                }
            }
            return foundXamlType;
        }
        private object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            return that.UseCompactResources;
        }
        private void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance;
            that.UseCompactResources = (bool)Value;
        }
        private object get_1_Expander_IsExpanded(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.IsExpanded;
        }
        private void set_1_Expander_IsExpanded(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.IsExpanded = (bool)Value;
        }
        private object get_2_Expander_Header(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.Header;
        }
        private void set_2_Expander_Header(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.Header = Value;
        }
        private object get_3_Expander_ExpandDirection(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.ExpandDirection;
        }
        private void set_3_Expander_ExpandDirection(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.ExpandDirection = (global::Microsoft.UI.Xaml.Controls.ExpandDirection)Value;
        }
        private object get_4_Expander_HeaderTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.HeaderTemplate;
        }
        private void set_4_Expander_HeaderTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_5_Expander_HeaderTemplateSelector(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.HeaderTemplateSelector;
        }
        private void set_5_Expander_HeaderTemplateSelector(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            that.HeaderTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
        }
        private object get_6_Expander_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.Expander)instance;
            return that.TemplateSettings;
        }
        private object get_7_ContextManagerPanel_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.ContextManagerPanel)instance;
            return that.ViewModel;
        }
        private object get_8_MaterialLibraryDialog_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MaterialLibraryDialog)instance;
            return that.ViewModel;
        }
        private object get_9_MaterialLibraryDialog_SelectedMaterialId(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MaterialLibraryDialog)instance;
            return that.SelectedMaterialId;
        }
        private object get_10_MaterialLibraryDialog_OpenAsCopy(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MaterialLibraryDialog)instance;
            return that.OpenAsCopy;
        }
        private object get_11_ClassroomWorkspacePage_ViewModel(object instance)
        {
            var that = (global::ClassroomWorkspacePage)instance;
            return that.ViewModel;
        }
        private object get_12_Color_A(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.A;
        }
        private void set_12_Color_A(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.A = (byte)Value;
        }
        private object get_13_Color_R(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.R;
        }
        private void set_13_Color_R(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.R = (byte)Value;
        }
        private object get_14_Color_G(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.G;
        }
        private void set_14_Color_G(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.G = (byte)Value;
        }
        private object get_15_Color_B(object instance)
        {
            var that = (global::Windows.UI.Color)instance;
            return that.B;
        }
        private void set_15_Color_B(object instance, object Value)
        {
            var that = (global::Windows.UI.Color)instance;
            that.B = (byte)Value;
        }
        private object get_16_Thickness_Left(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Left;
        }
        private void set_16_Thickness_Left(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Left = (double)Value;
        }
        private object get_17_Thickness_Top(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Top;
        }
        private void set_17_Thickness_Top(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Top = (double)Value;
        }
        private object get_18_Thickness_Right(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Right;
        }
        private void set_18_Thickness_Right(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Right = (double)Value;
        }
        private object get_19_Thickness_Bottom(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            return that.Bottom;
        }
        private void set_19_Thickness_Bottom(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Bottom = (double)Value;
        }
        private object get_20_CornerRadius_TopLeft(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopLeft;
        }
        private void set_20_CornerRadius_TopLeft(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopLeft = (double)Value;
        }
        private object get_21_CornerRadius_TopRight(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.TopRight;
        }
        private void set_21_CornerRadius_TopRight(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopRight = (double)Value;
        }
        private object get_22_CornerRadius_BottomRight(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomRight;
        }
        private void set_22_CornerRadius_BottomRight(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomRight = (double)Value;
        }
        private object get_23_CornerRadius_BottomLeft(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            return that.BottomLeft;
        }
        private void set_23_CornerRadius_BottomLeft(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomLeft = (double)Value;
        }
        private object get_24_NumberBox_AcceptsExpression(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.AcceptsExpression;
        }
        private void set_24_NumberBox_AcceptsExpression(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.AcceptsExpression = (bool)Value;
        }
        private object get_25_NumberBox_Description(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Description;
        }
        private void set_25_NumberBox_Description(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Description = Value;
        }
        private object get_26_NumberBox_Header(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Header;
        }
        private void set_26_NumberBox_Header(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Header = Value;
        }
        private object get_27_NumberBox_HeaderTemplate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.HeaderTemplate;
        }
        private void set_27_NumberBox_HeaderTemplate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
        }
        private object get_28_NumberBox_IsWrapEnabled(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.IsWrapEnabled;
        }
        private void set_28_NumberBox_IsWrapEnabled(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.IsWrapEnabled = (bool)Value;
        }
        private object get_29_NumberBox_LargeChange(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.LargeChange;
        }
        private void set_29_NumberBox_LargeChange(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.LargeChange = (double)Value;
        }
        private object get_30_NumberBox_Maximum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Maximum;
        }
        private void set_30_NumberBox_Maximum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Maximum = (double)Value;
        }
        private object get_31_NumberBox_Minimum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Minimum;
        }
        private void set_31_NumberBox_Minimum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Minimum = (double)Value;
        }
        private object get_32_NumberBox_NumberFormatter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.NumberFormatter;
        }
        private void set_32_NumberBox_NumberFormatter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.NumberFormatter = (global::Windows.Globalization.NumberFormatting.INumberFormatter2)Value;
        }
        private object get_33_NumberBox_PlaceholderText(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.PlaceholderText;
        }
        private void set_33_NumberBox_PlaceholderText(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.PlaceholderText = (string)Value;
        }
        private object get_34_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.PreventKeyboardDisplayOnProgrammaticFocus;
        }
        private void set_34_NumberBox_PreventKeyboardDisplayOnProgrammaticFocus(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.PreventKeyboardDisplayOnProgrammaticFocus = (bool)Value;
        }
        private object get_35_NumberBox_SelectionFlyout(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SelectionFlyout;
        }
        private void set_35_NumberBox_SelectionFlyout(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SelectionFlyout = (global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)Value;
        }
        private object get_36_NumberBox_SelectionHighlightColor(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SelectionHighlightColor;
        }
        private void set_36_NumberBox_SelectionHighlightColor(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SelectionHighlightColor = (global::Microsoft.UI.Xaml.Media.SolidColorBrush)Value;
        }
        private object get_37_NumberBox_SmallChange(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SmallChange;
        }
        private void set_37_NumberBox_SmallChange(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SmallChange = (double)Value;
        }
        private object get_38_NumberBox_SpinButtonPlacementMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.SpinButtonPlacementMode;
        }
        private void set_38_NumberBox_SpinButtonPlacementMode(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.SpinButtonPlacementMode = (global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode)Value;
        }
        private object get_39_NumberBox_Text(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Text;
        }
        private void set_39_NumberBox_Text(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Text = (string)Value;
        }
        private object get_40_NumberBox_TextReadingOrder(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.TextReadingOrder;
        }
        private void set_40_NumberBox_TextReadingOrder(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.TextReadingOrder = (global::Microsoft.UI.Xaml.TextReadingOrder)Value;
        }
        private object get_41_NumberBox_ValidationMode(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.ValidationMode;
        }
        private void set_41_NumberBox_ValidationMode(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.ValidationMode = (global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode)Value;
        }
        private object get_42_NumberBox_Value(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            return that.Value;
        }
        private void set_42_NumberBox_Value(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NumberBox)instance;
            that.Value = (double)Value;
        }
        private object get_43_NavigationViewItem_CompactPaneLength(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.CompactPaneLength;
        }
        private object get_44_NavigationViewItem_HasUnrealizedChildren(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.HasUnrealizedChildren;
        }
        private void set_44_NavigationViewItem_HasUnrealizedChildren(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.HasUnrealizedChildren = (bool)Value;
        }
        private object get_45_NavigationViewItem_Icon(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.Icon;
        }
        private void set_45_NavigationViewItem_Icon(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.Icon = (global::Microsoft.UI.Xaml.Controls.IconElement)Value;
        }
        private object get_46_NavigationViewItem_InfoBadge(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.InfoBadge;
        }
        private void set_46_NavigationViewItem_InfoBadge(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.InfoBadge = (global::Microsoft.UI.Xaml.Controls.InfoBadge)Value;
        }
        private object get_47_NavigationViewItem_IsChildSelected(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.IsChildSelected;
        }
        private void set_47_NavigationViewItem_IsChildSelected(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.IsChildSelected = (bool)Value;
        }
        private object get_48_NavigationViewItem_IsExpanded(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.IsExpanded;
        }
        private void set_48_NavigationViewItem_IsExpanded(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.IsExpanded = (bool)Value;
        }
        private object get_49_NavigationViewItem_MenuItems(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return (global::System.Collections.Generic.IList<object>)(that.MenuItems);
        }
        private object get_50_NavigationViewItem_MenuItemsSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.MenuItemsSource;
        }
        private void set_50_NavigationViewItem_MenuItemsSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.MenuItemsSource = Value;
        }
        private object get_51_NavigationViewItem_SelectsOnInvoked(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            return that.SelectsOnInvoked;
        }
        private void set_51_NavigationViewItem_SelectsOnInvoked(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance;
            that.SelectsOnInvoked = (bool)Value;
        }
        private object get_52_NavigationViewItemBase_IsSelected(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance;
            return that.IsSelected;
        }
        private void set_52_NavigationViewItemBase_IsSelected(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance;
            that.IsSelected = (bool)Value;
        }
        private object get_53_SplitButton_Command(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SplitButton)instance;
            return that.Command;
        }
        private void set_53_SplitButton_Command(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SplitButton)instance;
            that.Command = (global::System.Windows.Input.ICommand)Value;
        }
        private object get_54_SplitButton_CommandParameter(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SplitButton)instance;
            return that.CommandParameter;
        }
        private void set_54_SplitButton_CommandParameter(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SplitButton)instance;
            that.CommandParameter = Value;
        }
        private object get_55_SplitButton_Flyout(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SplitButton)instance;
            return that.Flyout;
        }
        private void set_55_SplitButton_Flyout(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.SplitButton)instance;
            that.Flyout = (global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)Value;
        }
        private object get_56_AiAssistButton_FieldType(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.AiAssistButton)instance;
            return that.FieldType;
        }
        private void set_56_AiAssistButton_FieldType(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.AiAssistButton)instance;
            that.FieldType = (global::NorraVio.WinUI.Models.Ai.AiAssistFieldType)Value;
        }
        private object get_57_AiAssistButton_IsLoading(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.AiAssistButton)instance;
            return that.IsLoading;
        }
        private void set_57_AiAssistButton_IsLoading(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.AiAssistButton)instance;
            that.IsLoading = (bool)Value;
        }
        private object get_58_AiTransformButton_FieldType(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.AiTransformButton)instance;
            return that.FieldType;
        }
        private void set_58_AiTransformButton_FieldType(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.AiTransformButton)instance;
            that.FieldType = (global::NorraVio.WinUI.Models.Ai.AiAssistFieldType)Value;
        }
        private object get_59_AiTransformButton_IsLoading(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.AiTransformButton)instance;
            return that.IsLoading;
        }
        private void set_59_AiTransformButton_IsLoading(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.AiTransformButton)instance;
            that.IsLoading = (bool)Value;
        }
        private object get_60_ClassroomEditorPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.ClassroomEditorPage)instance;
            return that.ViewModel;
        }
        private object get_61_MainPageHero_Icon(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            return that.Icon;
        }
        private void set_61_MainPageHero_Icon(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            that.Icon = (string)Value;
        }
        private object get_62_MainPageHero_Title(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            return that.Title;
        }
        private void set_62_MainPageHero_Title(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            that.Title = (string)Value;
        }
        private object get_63_MainPageHero_Subtitle(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            return that.Subtitle;
        }
        private void set_63_MainPageHero_Subtitle(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            that.Subtitle = (string)Value;
        }
        private object get_64_MainPageHero_AccentColor(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            return that.AccentColor;
        }
        private void set_64_MainPageHero_AccentColor(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            that.AccentColor = (string)Value;
        }
        private object get_65_MainPageHero_ContextLine(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            return that.ContextLine;
        }
        private void set_65_MainPageHero_ContextLine(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.MainPageHero)instance;
            that.ContextLine = (string)Value;
        }
        private object get_66_ClassroomPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.ClassroomPage)instance;
            return that.ViewModel;
        }
        private object get_67_CombineFeedbackPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.CombineFeedbackPage)instance;
            return that.ViewModel;
        }
        private object get_68_CreativeStudioPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.CreativeStudioPage)instance;
            return that.ViewModel;
        }
        private object get_69_EvaluationPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.EvaluationPage)instance;
            return that.ViewModel;
        }
        private object get_70_ProgressRing_IsActive(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsActive;
        }
        private void set_70_ProgressRing_IsActive(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsActive = (bool)Value;
        }
        private object get_71_ProgressRing_IsIndeterminate(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.IsIndeterminate;
        }
        private void set_71_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.IsIndeterminate = (bool)Value;
        }
        private object get_72_ProgressRing_Maximum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Maximum;
        }
        private void set_72_ProgressRing_Maximum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Maximum = (double)Value;
        }
        private object get_73_ProgressRing_Minimum(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Minimum;
        }
        private void set_73_ProgressRing_Minimum(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Minimum = (double)Value;
        }
        private object get_74_ProgressRing_TemplateSettings(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.TemplateSettings;
        }
        private object get_75_ProgressRing_Value(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            return that.Value;
        }
        private void set_75_ProgressRing_Value(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ProgressRing)instance;
            that.Value = (double)Value;
        }
        private object get_76_MarkdownTextBlock_ContentText(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MarkdownTextBlock)instance;
            return that.ContentText;
        }
        private void set_76_MarkdownTextBlock_ContentText(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.MarkdownTextBlock)instance;
            that.ContentText = (string)Value;
        }
        private object get_77_MarkdownTextBlock_IsEditable(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MarkdownTextBlock)instance;
            return that.IsEditable;
        }
        private void set_77_MarkdownTextBlock_IsEditable(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.MarkdownTextBlock)instance;
            that.IsEditable = (bool)Value;
        }
        private object get_78_MarkdownTextBlock_SourceEditor(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.MarkdownTextBlock)instance;
            return that.SourceEditor;
        }
        private object get_79_EvaluationStudioPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.EvaluationStudioPage)instance;
            return that.ViewModel;
        }
        private object get_80_ExternalFileImportDialog_Request(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.ExternalFileImportDialog)instance;
            return that.Request;
        }
        private object get_81_ExternalFileImportDialog_ProcessAfterImport(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.ExternalFileImportDialog)instance;
            return that.ProcessAfterImport;
        }
        private object get_82_ProgramIconImage_Icon(object instance)
        {
            var that = (global::NorraVio.WinUI.Controls.ProgramIconImage)instance;
            return that.Icon;
        }
        private void set_82_ProgramIconImage_Icon(object instance, object Value)
        {
            var that = (global::NorraVio.WinUI.Controls.ProgramIconImage)instance;
            that.Icon = (string)Value;
        }
        private object get_83_FreeChatPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.FreeChatPage)instance;
            return that.ViewModel;
        }
        private object get_84_HomePage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.HomePage)instance;
            return that.ViewModel;
        }
        private object get_85_LessonPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.LessonPage)instance;
            return that.ViewModel;
        }
        private object get_86_ImageIcon_Source(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ImageIcon)instance;
            return that.Source;
        }
        private void set_86_ImageIcon_Source(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.ImageIcon)instance;
            that.Source = (global::Microsoft.UI.Xaml.Media.ImageSource)Value;
        }
        private object get_87_LessonStudioPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.LessonStudioPage)instance;
            return that.ViewModel;
        }
        private object get_88_MaterialPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.MaterialPage)instance;
            return that.ViewModel;
        }
        private object get_89_MaterialVariationDialog_Request(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.MaterialVariationDialog)instance;
            return that.Request;
        }
        private object get_90_MaterialWizardPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.MaterialWizardPage)instance;
            return that.ViewModel;
        }
        private object get_91_NewReportPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.NewReportPage)instance;
            return that.ViewModel;
        }
        private object get_92_ReportPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.ReportPage)instance;
            return that.ViewModel;
        }
        private object get_93_ReportReviewPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.ReportReviewPage)instance;
            return that.ViewModel;
        }
        private object get_94_SequenceEditorPage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.SequenceEditorPage)instance;
            return that.ViewModel;
        }
        private object get_95_SequencePage_ViewModel(object instance)
        {
            var that = (global::NorraVio.WinUI.Views.SequencePage)instance;
            return that.ViewModel;
        }
        private object get_96_InfoBar_Content(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            return that.Content;
        }
        private void set_96_InfoBar_Content(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.InfoBar)instance;
            that.Content = Value;
        }
    }
}
