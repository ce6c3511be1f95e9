namespace NorraVio.WinUI.NorraVio_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::System.String typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];

            switch (typeIndex)
            {
            case 0:
                // Microsoft.UI.Xaml.XamlControlsResources
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"))
                {
                    Activator = Activate_0_XamlControlsResources,
                    StaticInitializer = StaticInitializer_0_XamlControlsResources,
                    DictionaryAdd = MapAdd_0_XamlControlsResources,
                };
                ((XamlUserType)xamlType).AddMemberName("UseCompactResources");
                break;

            case 1:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 2:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 3:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 4:
                // NorraVio.WinUI.MainWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    Activator = Activate_4_MainWindow,
                    StaticInitializer = StaticInitializer_4_MainWindow,
                };
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 5:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 6:
                // Microsoft.UI.Xaml.Controls.Expander
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"))
                {
                    Activator = Activate_6_Expander,
                    StaticInitializer = StaticInitializer_6_Expander,
                };
                ((XamlUserType)xamlType).AddMemberName("IsExpanded");
                ((XamlUserType)xamlType).AddMemberName("Header");
                ((XamlUserType)xamlType).AddMemberName("ExpandDirection");
                ((XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                ((XamlUserType)xamlType).AddMemberName("HeaderTemplateSelector");
                ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                break;

            case 7:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 8:
                // Microsoft.UI.Xaml.Controls.ExpandDirection
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_8_ExpandDirection,
                };
                ((XamlUserType)xamlType).AddEnumValue("Down", Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                ((XamlUserType)xamlType).AddEnumValue("Up", Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                break;

            case 9:
                // System.Enum
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"))
                {
                    StaticInitializer = StaticInitializer_9_Enum,
                };
                break;

            case 10:
                // System.ValueType
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"))
                {
                    StaticInitializer = StaticInitializer_10_ValueType,
                };
                break;

            case 11:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 12:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 13:
                // Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"))
                {
                    StaticInitializer = StaticInitializer_13_ExpanderTemplateSettings,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 14:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 15:
                // NorraVio.WinUI.Controls.ContextManagerPanel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"))
                {
                    Activator = Activate_15_ContextManagerPanel,
                    StaticInitializer = StaticInitializer_15_ContextManagerPanel,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 16:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 17:
                // NorraVio.WinUI.ViewModels.ContextManagerViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_17_ContextManagerViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 18:
                // NorraVio.WinUI.ViewModels.ViewModelBase
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"))
                {
                    StaticInitializer = StaticInitializer_18_ViewModelBase,
                };
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 19:
                // NorraVio.WinUI.Controls.MaterialLibraryDialog
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"))
                {
                    Activator = Activate_19_MaterialLibraryDialog,
                    StaticInitializer = StaticInitializer_19_MaterialLibraryDialog,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).AddMemberName("SelectedMaterialId");
                ((XamlUserType)xamlType).AddMemberName("OpenAsCopy");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 20:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 21:
                // NorraVio.WinUI.ViewModels.MaterialLibraryViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_21_MaterialLibraryViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 22:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 23:
                // NorraVio.WinUI.Views.ClassroomWorkspacePage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_23_ClassroomWorkspacePage,
                    StaticInitializer = StaticInitializer_23_ClassroomWorkspacePage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 24:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 25:
                // NorraVio.WinUI.ViewModels.ClassroomWorkspaceViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_25_ClassroomWorkspaceViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 26:
                // Windows.UI.Color
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"))
                {
                    StaticInitializer = StaticInitializer_26_Color,
                };
                ((XamlUserType)xamlType).AddMemberName("A");
                ((XamlUserType)xamlType).AddMemberName("R");
                ((XamlUserType)xamlType).AddMemberName("G");
                ((XamlUserType)xamlType).AddMemberName("B");
                break;

            case 27:
                // System.Byte
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"))
                {
                    StaticInitializer = StaticInitializer_27_Byte,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 28:
                // Microsoft.UI.Xaml.Thickness
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"))
                {
                    StaticInitializer = StaticInitializer_28_Thickness,
                };
                ((XamlUserType)xamlType).AddMemberName("Left");
                ((XamlUserType)xamlType).AddMemberName("Top");
                ((XamlUserType)xamlType).AddMemberName("Right");
                ((XamlUserType)xamlType).AddMemberName("Bottom");
                break;

            case 29:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 30:
                // Microsoft.UI.Xaml.CornerRadius
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"))
                {
                    StaticInitializer = StaticInitializer_30_CornerRadius,
                };
                ((XamlUserType)xamlType).AddMemberName("TopLeft");
                ((XamlUserType)xamlType).AddMemberName("TopRight");
                ((XamlUserType)xamlType).AddMemberName("BottomRight");
                ((XamlUserType)xamlType).AddMemberName("BottomLeft");
                break;

            case 31:
                // Microsoft.UI.Xaml.Controls.NumberBox
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"))
                {
                    Activator = Activate_31_NumberBox,
                    StaticInitializer = StaticInitializer_31_NumberBox,
                };
                ((XamlUserType)xamlType).AddMemberName("AcceptsExpression");
                ((XamlUserType)xamlType).AddMemberName("Description");
                ((XamlUserType)xamlType).AddMemberName("Header");
                ((XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                ((XamlUserType)xamlType).AddMemberName("IsWrapEnabled");
                ((XamlUserType)xamlType).AddMemberName("LargeChange");
                ((XamlUserType)xamlType).AddMemberName("Maximum");
                ((XamlUserType)xamlType).AddMemberName("Minimum");
                ((XamlUserType)xamlType).AddMemberName("NumberFormatter");
                ((XamlUserType)xamlType).AddMemberName("PlaceholderText");
                ((XamlUserType)xamlType).AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                ((XamlUserType)xamlType).AddMemberName("SelectionFlyout");
                ((XamlUserType)xamlType).AddMemberName("SelectionHighlightColor");
                ((XamlUserType)xamlType).AddMemberName("SmallChange");
                ((XamlUserType)xamlType).AddMemberName("SpinButtonPlacementMode");
                ((XamlUserType)xamlType).AddMemberName("Text");
                ((XamlUserType)xamlType).AddMemberName("TextReadingOrder");
                ((XamlUserType)xamlType).AddMemberName("ValidationMode");
                ((XamlUserType)xamlType).AddMemberName("Value");
                break;

            case 32:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 33:
                // Windows.Globalization.NumberFormatting.INumberFormatter2
                xamlType = new XamlUserType(this, typeName, userType, null)
                {
                    StaticInitializer = StaticInitializer_33_INumberFormatter2,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 34:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 35:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 36:
                // Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_36_NumberBoxSpinButtonPlacementMode,
                };
                ((XamlUserType)xamlType).AddEnumValue("Hidden", Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                ((XamlUserType)xamlType).AddEnumValue("Compact", Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                ((XamlUserType)xamlType).AddEnumValue("Inline", Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                break;

            case 37:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 38:
                // Microsoft.UI.Xaml.Controls.NumberBoxValidationMode
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_38_NumberBoxValidationMode,
                };
                ((XamlUserType)xamlType).AddEnumValue("InvalidInputOverwritten", Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                ((XamlUserType)xamlType).AddEnumValue("Disabled", Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                break;

            case 39:
                // Microsoft.UI.Xaml.Controls.NavigationViewItem
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"))
                {
                    Activator = Activate_39_NavigationViewItem,
                    StaticInitializer = StaticInitializer_39_NavigationViewItem,
                };
                ((XamlUserType)xamlType).AddMemberName("CompactPaneLength");
                ((XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                ((XamlUserType)xamlType).AddMemberName("Icon");
                ((XamlUserType)xamlType).AddMemberName("InfoBadge");
                ((XamlUserType)xamlType).AddMemberName("IsChildSelected");
                ((XamlUserType)xamlType).AddMemberName("IsExpanded");
                ((XamlUserType)xamlType).AddMemberName("MenuItems");
                ((XamlUserType)xamlType).AddMemberName("MenuItemsSource");
                ((XamlUserType)xamlType).AddMemberName("SelectsOnInvoked");
                break;

            case 40:
                // Microsoft.UI.Xaml.Controls.NavigationViewItemBase
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"))
                {
                    StaticInitializer = StaticInitializer_40_NavigationViewItemBase,
                };
                ((XamlUserType)xamlType).AddMemberName("IsSelected");
                break;

            case 41:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 42:
                // Microsoft.UI.Xaml.Controls.InfoBadge
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"))
                {
                    StaticInitializer = StaticInitializer_42_InfoBadge,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 43:
                // Windows.Foundation.Collections.IVector`1<Microsoft.UI.Xaml.Controls.NavigationViewItemBase>
                xamlType = new XamlUserType(this, typeName, userType, null)
                {
                    StaticInitializer = StaticInitializer_43_IList,
                    CollectionAdd = VectorAdd_43_IList,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 44:
                // Microsoft.UI.Xaml.Controls.SplitButton
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"))
                {
                    Activator = Activate_44_SplitButton,
                    StaticInitializer = StaticInitializer_44_SplitButton,
                };
                ((XamlUserType)xamlType).AddMemberName("Command");
                ((XamlUserType)xamlType).AddMemberName("CommandParameter");
                ((XamlUserType)xamlType).AddMemberName("Flyout");
                break;

            case 45:
                // System.Windows.Input.ICommand
                xamlType = new XamlUserType(this, typeName, userType, null)
                {
                    StaticInitializer = StaticInitializer_45_ICommand,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 46:
                // NorraVio.WinUI.Controls.AiAssistButton
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"))
                {
                    Activator = Activate_46_AiAssistButton,
                    StaticInitializer = StaticInitializer_46_AiAssistButton,
                };
                ((XamlUserType)xamlType).AddMemberName("FieldType");
                ((XamlUserType)xamlType).AddMemberName("IsLoading");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 47:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 48:
                // NorraVio.WinUI.Models.Ai.AiAssistFieldType
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_48_AiAssistFieldType,
                };
                ((XamlUserType)xamlType).AddEnumValue("Title", NorraVio.WinUI.Models.Ai.AiAssistFieldType.Title);
                ((XamlUserType)xamlType).AddEnumValue("LearningObjective", NorraVio.WinUI.Models.Ai.AiAssistFieldType.LearningObjective);
                ((XamlUserType)xamlType).AddEnumValue("SuccessCriteria", NorraVio.WinUI.Models.Ai.AiAssistFieldType.SuccessCriteria);
                ((XamlUserType)xamlType).AddEnumValue("EvaluationObjective", NorraVio.WinUI.Models.Ai.AiAssistFieldType.EvaluationObjective);
                ((XamlUserType)xamlType).AddEnumValue("GenerationBrief", NorraVio.WinUI.Models.Ai.AiAssistFieldType.GenerationBrief);
                ((XamlUserType)xamlType).AddEnumValue("GenerationPrompt", NorraVio.WinUI.Models.Ai.AiAssistFieldType.GenerationPrompt);
                ((XamlUserType)xamlType).AddEnumValue("ImagePrompt", NorraVio.WinUI.Models.Ai.AiAssistFieldType.ImagePrompt);
                ((XamlUserType)xamlType).AddEnumValue("MaterialIdeas", NorraVio.WinUI.Models.Ai.AiAssistFieldType.MaterialIdeas);
                ((XamlUserType)xamlType).AddEnumValue("StudentInstruction", NorraVio.WinUI.Models.Ai.AiAssistFieldType.StudentInstruction);
                ((XamlUserType)xamlType).AddEnumValue("TeacherInstruction", NorraVio.WinUI.Models.Ai.AiAssistFieldType.TeacherInstruction);
                ((XamlUserType)xamlType).AddEnumValue("TaskInstruction", NorraVio.WinUI.Models.Ai.AiAssistFieldType.TaskInstruction);
                ((XamlUserType)xamlType).AddEnumValue("LessonObjective", NorraVio.WinUI.Models.Ai.AiAssistFieldType.LessonObjective);
                ((XamlUserType)xamlType).AddEnumValue("Method", NorraVio.WinUI.Models.Ai.AiAssistFieldType.Method);
                ((XamlUserType)xamlType).AddEnumValue("ActivityDescription", NorraVio.WinUI.Models.Ai.AiAssistFieldType.ActivityDescription);
                ((XamlUserType)xamlType).AddEnumValue("DidacticRemark", NorraVio.WinUI.Models.Ai.AiAssistFieldType.DidacticRemark);
                ((XamlUserType)xamlType).AddEnumValue("DifferentiationNote", NorraVio.WinUI.Models.Ai.AiAssistFieldType.DifferentiationNote);
                ((XamlUserType)xamlType).AddEnumValue("AssessmentCriterion", NorraVio.WinUI.Models.Ai.AiAssistFieldType.AssessmentCriterion);
                ((XamlUserType)xamlType).AddEnumValue("FeedbackNote", NorraVio.WinUI.Models.Ai.AiAssistFieldType.FeedbackNote);
                ((XamlUserType)xamlType).AddEnumValue("PlanningNote", NorraVio.WinUI.Models.Ai.AiAssistFieldType.PlanningNote);
                ((XamlUserType)xamlType).AddEnumValue("PlanningCell", NorraVio.WinUI.Models.Ai.AiAssistFieldType.PlanningCell);
                ((XamlUserType)xamlType).AddEnumValue("TeacherEvaluationComment", NorraVio.WinUI.Models.Ai.AiAssistFieldType.TeacherEvaluationComment);
                ((XamlUserType)xamlType).AddEnumValue("TeacherReportComment", NorraVio.WinUI.Models.Ai.AiAssistFieldType.TeacherReportComment);
                ((XamlUserType)xamlType).AddEnumValue("GenericShortText", NorraVio.WinUI.Models.Ai.AiAssistFieldType.GenericShortText);
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 49:
                // NorraVio.WinUI.Controls.AiTransformButton
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Button"))
                {
                    Activator = Activate_49_AiTransformButton,
                    StaticInitializer = StaticInitializer_49_AiTransformButton,
                };
                ((XamlUserType)xamlType).AddMemberName("FieldType");
                ((XamlUserType)xamlType).AddMemberName("IsLoading");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 50:
                // NorraVio.WinUI.Views.ClassroomEditorPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_50_ClassroomEditorPage,
                    StaticInitializer = StaticInitializer_50_ClassroomEditorPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 51:
                // NorraVio.WinUI.ViewModels.ClassroomEditorViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_51_ClassroomEditorViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 52:
                // NorraVio.WinUI.Controls.MainPageHero
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"))
                {
                    Activator = Activate_52_MainPageHero,
                    StaticInitializer = StaticInitializer_52_MainPageHero,
                };
                ((XamlUserType)xamlType).AddMemberName("Icon");
                ((XamlUserType)xamlType).AddMemberName("Title");
                ((XamlUserType)xamlType).AddMemberName("Subtitle");
                ((XamlUserType)xamlType).AddMemberName("AccentColor");
                ((XamlUserType)xamlType).AddMemberName("ContextLine");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 53:
                // NorraVio.WinUI.Views.ClassroomPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_53_ClassroomPage,
                    StaticInitializer = StaticInitializer_53_ClassroomPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 54:
                // NorraVio.WinUI.ViewModels.ClassroomViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_54_ClassroomViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 55:
                // NorraVio.WinUI.Views.CombineFeedbackPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_55_CombineFeedbackPage,
                    StaticInitializer = StaticInitializer_55_CombineFeedbackPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 56:
                // NorraVio.WinUI.ViewModels.CombineFeedbackViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_56_CombineFeedbackViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 57:
                // NorraVio.WinUI.Views.CreativeStudioPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_57_CreativeStudioPage,
                    StaticInitializer = StaticInitializer_57_CreativeStudioPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 58:
                // NorraVio.WinUI.ViewModels.CreativeStudioViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_58_CreativeStudioViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 59:
                // NorraVio.WinUI.Views.EvaluationPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_59_EvaluationPage,
                    StaticInitializer = StaticInitializer_59_EvaluationPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 60:
                // NorraVio.WinUI.ViewModels.EvaluationViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_60_EvaluationViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 61:
                // Microsoft.UI.Xaml.Controls.ProgressRing
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"))
                {
                    Activator = Activate_61_ProgressRing,
                    StaticInitializer = StaticInitializer_61_ProgressRing,
                };
                ((XamlUserType)xamlType).AddMemberName("IsActive");
                ((XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                ((XamlUserType)xamlType).AddMemberName("Maximum");
                ((XamlUserType)xamlType).AddMemberName("Minimum");
                ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                ((XamlUserType)xamlType).AddMemberName("Value");
                break;

            case 62:
                // Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"))
                {
                    StaticInitializer = StaticInitializer_62_ProgressRingTemplateSettings,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 63:
                // NorraVio.WinUI.Controls.MarkdownTextBlock
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"))
                {
                    Activator = Activate_63_MarkdownTextBlock,
                    StaticInitializer = StaticInitializer_63_MarkdownTextBlock,
                };
                ((XamlUserType)xamlType).AddMemberName("ContentText");
                ((XamlUserType)xamlType).AddMemberName("IsEditable");
                ((XamlUserType)xamlType).AddMemberName("SourceEditor");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 64:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 65:
                // NorraVio.WinUI.Views.EvaluationStudioPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_65_EvaluationStudioPage,
                    StaticInitializer = StaticInitializer_65_EvaluationStudioPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 66:
                // NorraVio.WinUI.ViewModels.EvaluationStudioViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_66_EvaluationStudioViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 67:
                // NorraVio.WinUI.Controls.ExternalFileImportDialog
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"))
                {
                    StaticInitializer = StaticInitializer_67_ExternalFileImportDialog,
                };
                ((XamlUserType)xamlType).AddMemberName("Request");
                ((XamlUserType)xamlType).AddMemberName("ProcessAfterImport");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 68:
                // NorraVio.WinUI.Models.ImportedResourceRequest
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"))
                {
                    StaticInitializer = StaticInitializer_68_ImportedResourceRequest,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 69:
                // ProgramIconImage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"))
                {
                    Activator = Activate_69_ProgramIconImage,
                    StaticInitializer = StaticInitializer_69_ProgramIconImage,
                };
                ((XamlUserType)xamlType).AddMemberName("Icon");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 70:
                // NorraVio.WinUI.Views.FreeChatPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_70_FreeChatPage,
                    StaticInitializer = StaticInitializer_70_FreeChatPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 71:
                // NorraVio.WinUI.ViewModels.FreeChatViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_71_FreeChatViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 72:
                // NorraVio.WinUI.Views.HomePage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_72_HomePage,
                    StaticInitializer = StaticInitializer_72_HomePage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 73:
                // NorraVio.WinUI.ViewModels.HomeViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_73_HomeViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 74:
                // NorraVio.WinUI.Views.LessonPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_74_LessonPage,
                    StaticInitializer = StaticInitializer_74_LessonPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 75:
                // NorraVio.WinUI.ViewModels.LessonViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_75_LessonViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 76:
                // Microsoft.UI.Xaml.Controls.ImageIcon
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.IconElement"))
                {
                    Activator = Activate_76_ImageIcon,
                    StaticInitializer = StaticInitializer_76_ImageIcon,
                };
                ((XamlUserType)xamlType).AddMemberName("Source");
                break;

            case 77:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 78:
                // NorraVio.WinUI.Views.LessonStudioPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_78_LessonStudioPage,
                    StaticInitializer = StaticInitializer_78_LessonStudioPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 79:
                // NorraVio.WinUI.ViewModels.LessonStudioViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_79_LessonStudioViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 80:
                // NorraVio.WinUI.Controls.MagicChalkIcon
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"))
                {
                    Activator = Activate_80_MagicChalkIcon,
                    StaticInitializer = StaticInitializer_80_MagicChalkIcon,
                };
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 81:
                // NorraVio.WinUI.Views.MaterialPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_81_MaterialPage,
                    StaticInitializer = StaticInitializer_81_MaterialPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 82:
                // NorraVio.WinUI.ViewModels.MaterialHubViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_82_MaterialHubViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 83:
                // NorraVio.WinUI.Controls.MaterialVariationDialog
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"))
                {
                    Activator = Activate_83_MaterialVariationDialog,
                    StaticInitializer = StaticInitializer_83_MaterialVariationDialog,
                };
                ((XamlUserType)xamlType).AddMemberName("Request");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 84:
                // NorraVio.WinUI.Models.MaterialVariationRequest
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"))
                {
                    StaticInitializer = StaticInitializer_84_MaterialVariationRequest,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 85:
                // NorraVio.WinUI.Views.MaterialWizardPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_85_MaterialWizardPage,
                    StaticInitializer = StaticInitializer_85_MaterialWizardPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 86:
                // NorraVio.WinUI.ViewModels.MaterialViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_86_MaterialViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 87:
                // NorraVio.WinUI.Views.NewReportPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_87_NewReportPage,
                    StaticInitializer = StaticInitializer_87_NewReportPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 88:
                // NorraVio.WinUI.ViewModels.NewReportViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_88_NewReportViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 89:
                // NorraVio.WinUI.Views.ReportPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_89_ReportPage,
                    StaticInitializer = StaticInitializer_89_ReportPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 90:
                // NorraVio.WinUI.ViewModels.ReportStudioViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_90_ReportStudioViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 91:
                // NorraVio.WinUI.Views.ReportReviewPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_91_ReportReviewPage,
                    StaticInitializer = StaticInitializer_91_ReportReviewPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 92:
                // NorraVio.WinUI.ViewModels.ReportReviewViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_92_ReportReviewViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 93:
                // NorraVio.WinUI.Views.SequenceEditorPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_93_SequenceEditorPage,
                    StaticInitializer = StaticInitializer_93_SequenceEditorPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 94:
                // NorraVio.WinUI.ViewModels.SequenceEditorViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_94_SequenceEditorViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 95:
                // NorraVio.WinUI.Views.SequencePage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_95_SequencePage,
                    StaticInitializer = StaticInitializer_95_SequencePage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 96:
                // NorraVio.WinUI.ViewModels.SequenceViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_96_SequenceViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 97:
                // Microsoft.UI.Xaml.Controls.InfoBar
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"))
                {
                    Activator = Activate_97_InfoBar,
                    StaticInitializer = StaticInitializer_97_InfoBar,
                };
                ((XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                ((XamlUserType)xamlType).AddMemberName("Content");
                ((XamlUserType)xamlType).AddMemberName("ActionButton");
                ((XamlUserType)xamlType).AddMemberName("CloseButtonCommand");
                ((XamlUserType)xamlType).AddMemberName("CloseButtonCommandParameter");
                ((XamlUserType)xamlType).AddMemberName("CloseButtonStyle");
                ((XamlUserType)xamlType).AddMemberName("ContentTemplate");
                ((XamlUserType)xamlType).AddMemberName("IconSource");
                ((XamlUserType)xamlType).AddMemberName("IsClosable");
                ((XamlUserType)xamlType).AddMemberName("IsIconVisible");
                ((XamlUserType)xamlType).AddMemberName("IsOpen");
                ((XamlUserType)xamlType).AddMemberName("Message");
                ((XamlUserType)xamlType).AddMemberName("Severity");
                ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                ((XamlUserType)xamlType).AddMemberName("Title");
                break;

            case 98:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 99:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 100:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 101:
                // Microsoft.UI.Xaml.Controls.InfoBarSeverity
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_101_InfoBarSeverity,
                };
                ((XamlUserType)xamlType).AddEnumValue("Informational", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                ((XamlUserType)xamlType).AddEnumValue("Success", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                ((XamlUserType)xamlType).AddEnumValue("Warning", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                ((XamlUserType)xamlType).AddEnumValue("Error", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                break;

            case 102:
                // Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"))
                {
                    StaticInitializer = StaticInitializer_102_InfoBarTemplateSettings,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 103:
                // Microsoft.UI.Xaml.Controls.ProgressBar
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"))
                {
                    Activator = Activate_103_ProgressBar,
                    StaticInitializer = StaticInitializer_103_ProgressBar,
                };
                ((XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                ((XamlUserType)xamlType).AddMemberName("ShowError");
                ((XamlUserType)xamlType).AddMemberName("ShowPaused");
                ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                break;

            case 104:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 105:
                // Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"))
                {
                    StaticInitializer = StaticInitializer_105_ProgressBarTemplateSettings,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 106:
                // NorraVio.WinUI.Views.SettingsPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_106_SettingsPage,
                    StaticInitializer = StaticInitializer_106_SettingsPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 107:
                // NorraVio.WinUI.ViewModels.SettingsViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_107_SettingsViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 108:
                // Microsoft.UI.Xaml.Controls.NavigationView
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"))
                {
                    Activator = Activate_108_NavigationView,
                    StaticInitializer = StaticInitializer_108_NavigationView,
                };
                ((XamlUserType)xamlType).AddMemberName("PaneDisplayMode");
                ((XamlUserType)xamlType).AddMemberName("IsBackButtonVisible");
                ((XamlUserType)xamlType).AddMemberName("IsSettingsVisible");
                ((XamlUserType)xamlType).AddMemberName("IsPaneToggleButtonVisible");
                ((XamlUserType)xamlType).AddMemberName("CompactPaneLength");
                ((XamlUserType)xamlType).AddMemberName("OpenPaneLength");
                ((XamlUserType)xamlType).AddMemberName("MenuItems");
                ((XamlUserType)xamlType).AddMemberName("FooterMenuItems");
                ((XamlUserType)xamlType).AddMemberName("AlwaysShowHeader");
                ((XamlUserType)xamlType).AddMemberName("AutoSuggestBox");
                ((XamlUserType)xamlType).AddMemberName("CompactModeThresholdWidth");
                ((XamlUserType)xamlType).AddMemberName("ContentOverlay");
                ((XamlUserType)xamlType).AddMemberName("DisplayMode");
                ((XamlUserType)xamlType).AddMemberName("ExpandedModeThresholdWidth");
                ((XamlUserType)xamlType).AddMemberName("FooterMenuItemsSource");
                ((XamlUserType)xamlType).AddMemberName("Header");
                ((XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                ((XamlUserType)xamlType).AddMemberName("IsBackEnabled");
                ((XamlUserType)xamlType).AddMemberName("IsPaneOpen");
                ((XamlUserType)xamlType).AddMemberName("IsPaneVisible");
                ((XamlUserType)xamlType).AddMemberName("IsTitleBarAutoPaddingEnabled");
                ((XamlUserType)xamlType).AddMemberName("MenuItemContainerStyle");
                ((XamlUserType)xamlType).AddMemberName("MenuItemContainerStyleSelector");
                ((XamlUserType)xamlType).AddMemberName("MenuItemTemplate");
                ((XamlUserType)xamlType).AddMemberName("MenuItemTemplateSelector");
                ((XamlUserType)xamlType).AddMemberName("MenuItemsSource");
                ((XamlUserType)xamlType).AddMemberName("OverflowLabelMode");
                ((XamlUserType)xamlType).AddMemberName("PaneCustomContent");
                ((XamlUserType)xamlType).AddMemberName("PaneFooter");
                ((XamlUserType)xamlType).AddMemberName("PaneHeader");
                ((XamlUserType)xamlType).AddMemberName("PaneTitle");
                ((XamlUserType)xamlType).AddMemberName("PaneToggleButtonStyle");
                ((XamlUserType)xamlType).AddMemberName("SelectedItem");
                ((XamlUserType)xamlType).AddMemberName("SelectionFollowsFocus");
                ((XamlUserType)xamlType).AddMemberName("SettingsItem");
                ((XamlUserType)xamlType).AddMemberName("ShoulderNavigationEnabled");
                ((XamlUserType)xamlType).AddMemberName("TemplateSettings");
                break;

            case 109:
                // Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_109_NavigationViewPaneDisplayMode,
                };
                ((XamlUserType)xamlType).AddEnumValue("Auto", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                ((XamlUserType)xamlType).AddEnumValue("Left", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                ((XamlUserType)xamlType).AddEnumValue("Top", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                ((XamlUserType)xamlType).AddEnumValue("LeftCompact", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                ((XamlUserType)xamlType).AddEnumValue("LeftMinimal", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                break;

            case 110:
                // Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_110_NavigationViewBackButtonVisible,
                };
                ((XamlUserType)xamlType).AddEnumValue("Collapsed", Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                ((XamlUserType)xamlType).AddEnumValue("Visible", Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                ((XamlUserType)xamlType).AddEnumValue("Auto", Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                break;

            case 111:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 112:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 113:
                // Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_113_NavigationViewDisplayMode,
                };
                ((XamlUserType)xamlType).AddEnumValue("Minimal", Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                ((XamlUserType)xamlType).AddEnumValue("Compact", Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                ((XamlUserType)xamlType).AddEnumValue("Expanded", Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                break;

            case 114:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 115:
                // Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_115_NavigationViewOverflowLabelMode,
                };
                ((XamlUserType)xamlType).AddEnumValue("MoreLabel", Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                ((XamlUserType)xamlType).AddEnumValue("NoLabel", Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                break;

            case 116:
                // Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_116_NavigationViewSelectionFollowsFocus,
                };
                ((XamlUserType)xamlType).AddEnumValue("Disabled", Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                ((XamlUserType)xamlType).AddEnumValue("Enabled", Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                break;

            case 117:
                // Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_117_NavigationViewShoulderNavigationEnabled,
                };
                ((XamlUserType)xamlType).AddEnumValue("WhenSelectionFollowsFocus", Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                ((XamlUserType)xamlType).AddEnumValue("Always", Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                ((XamlUserType)xamlType).AddEnumValue("Never", Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                break;

            case 118:
                // Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"))
                {
                    StaticInitializer = StaticInitializer_118_NavigationViewTemplateSettings,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 119:
                // Microsoft.UI.Xaml.Controls.NavigationViewItemHeader
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"))
                {
                    Activator = Activate_119_NavigationViewItemHeader,
                    StaticInitializer = StaticInitializer_119_NavigationViewItemHeader,
                };
                break;

            case 120:
                // Microsoft.UI.Xaml.Controls.MenuBar
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"))
                {
                    Activator = Activate_120_MenuBar,
                    StaticInitializer = StaticInitializer_120_MenuBar,
                };
                ((XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.MenuBar.Items");
                ((XamlUserType)xamlType).AddMemberName("Items");
                break;

            case 121:
                // Windows.Foundation.Collections.IVector`1<Microsoft.UI.Xaml.Controls.MenuBarItem>
                xamlType = new XamlUserType(this, typeName, userType, null)
                {
                    StaticInitializer = StaticInitializer_121_IList,
                    CollectionAdd = VectorAdd_121_IList,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 122:
                // Microsoft.UI.Xaml.Controls.MenuBarItem
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"))
                {
                    Activator = Activate_122_MenuBarItem,
                    StaticInitializer = StaticInitializer_122_MenuBarItem,
                };
                ((XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.MenuBarItem.Items");
                ((XamlUserType)xamlType).AddMemberName("Items");
                ((XamlUserType)xamlType).AddMemberName("Title");
                break;

            case 123:
                // Windows.Foundation.Collections.IVector`1<Microsoft.UI.Xaml.FrameworkElement>
                xamlType = new XamlUserType(this, typeName, userType, null)
                {
                    StaticInitializer = StaticInitializer_123_IList,
                    CollectionAdd = VectorAdd_123_IList,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 124:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 125:
                // NorraVio.WinUI.Views.ShellPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_125_ShellPage,
                    StaticInitializer = StaticInitializer_125_ShellPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).AddMemberName("ContextManager");
                ((XamlUserType)xamlType).AddMemberName("HelpBot");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 126:
                // NorraVio.WinUI.ViewModels.ShellViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"))
                {
                    StaticInitializer = StaticInitializer_126_ShellViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 127:
                // NorraVio.WinUI.ViewModels.HelpBotViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_127_HelpBotViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 128:
                // NorraVio.WinUI.Controls.WebsiteImportDialog
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"))
                {
                    StaticInitializer = StaticInitializer_128_WebsiteImportDialog,
                };
                ((XamlUserType)xamlType).AddMemberName("Resource");
                ((XamlUserType)xamlType).AddMemberName("Placement");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 129:
                // NorraVio.WinUI.Models.ImportedResource
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"))
                {
                    StaticInitializer = StaticInitializer_129_ImportedResource,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 130:
                // NorraVio.WinUI.Models.ImportedResourcePlacement
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"))
                {
                    StaticInitializer = StaticInitializer_130_ImportedResourcePlacement,
                };
                ((XamlUserType)xamlType).AddEnumValue("Workspace", NorraVio.WinUI.Models.ImportedResourcePlacement.Workspace);
                ((XamlUserType)xamlType).AddEnumValue("Classroom", NorraVio.WinUI.Models.ImportedResourcePlacement.Classroom);
                ((XamlUserType)xamlType).AddEnumValue("Sequence", NorraVio.WinUI.Models.ImportedResourcePlacement.Sequence);
                ((XamlUserType)xamlType).AddEnumValue("Lesson", NorraVio.WinUI.Models.ImportedResourcePlacement.Lesson);
                ((XamlUserType)xamlType).AddEnumValue("Materials", NorraVio.WinUI.Models.ImportedResourcePlacement.Materials);
                ((XamlUserType)xamlType).AddEnumValue("Evaluation", NorraVio.WinUI.Models.ImportedResourcePlacement.Evaluation);
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 131:
                // NorraVio.WinUI.Controls.WikipediaArticleImportDialog
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"))
                {
                    StaticInitializer = StaticInitializer_131_WikipediaArticleImportDialog,
                };
                ((XamlUserType)xamlType).AddMemberName("Resource");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 132:
                // NorraVio.WinUI.Views.Windows.AiInstallationManagerWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    Activator = Activate_132_AiInstallationManagerWindow,
                    StaticInitializer = StaticInitializer_132_AiInstallationManagerWindow,
                };
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 133:
                // NorraVio.WinUI.Views.Windows.AudioProcessingDialog
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_133_AudioProcessingDialog,
                };
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 134:
                // NorraVio.WinUI.Views.Windows.ContextItemDetailsWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_134_ContextItemDetailsWindow,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).AddMemberName("HasUnsavedChanges");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 135:
                // NorraVio.WinUI.ViewModels.ContextItemDetailsViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_135_ContextItemDetailsViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 136:
                // NorraVio.WinUI.Views.Windows.ContextItemPickerWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_136_ContextItemPickerWindow,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 137:
                // NorraVio.WinUI.ViewModels.ContextItemPickerViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_137_ContextItemPickerViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 138:
                // NorraVio.WinUI.Views.Windows.DocumentOutputPreviewWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_138_DocumentOutputPreviewWindow,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 139:
                // NorraVio.WinUI.ViewModels.DocumentOutputPreviewViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_139_DocumentOutputPreviewViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 140:
                // NorraVio.WinUI.Views.Windows.ImageCropSelectionWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_140_ImageCropSelectionWindow,
                };
                ((XamlUserType)xamlType).AddMemberName("Areas");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 141:
                // System.Collections.ObjectModel.ObservableCollection`1<NorraVio.WinUI.Views.Windows.ImageSegmentListItem>
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<NorraVio.WinUI.Views.Windows.ImageSegmentListItem>"))
                {
                    StaticInitializer = StaticInitializer_141_ObservableCollection,
                    CollectionAdd = VectorAdd_141_ObservableCollection,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 142:
                // System.Collections.ObjectModel.Collection`1<NorraVio.WinUI.Views.Windows.ImageSegmentListItem>
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"))
                {
                    Activator = Activate_142_Collection,
                    StaticInitializer = StaticInitializer_142_Collection,
                    CollectionAdd = VectorAdd_142_Collection,
                };
                break;

            case 143:
                // NorraVio.WinUI.Views.Windows.ImageSegmentListItem
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"))
                {
                    Activator = Activate_143_ImageSegmentListItem,
                    StaticInitializer = StaticInitializer_143_ImageSegmentListItem,
                };
                ((XamlUserType)xamlType).AddMemberName("Id");
                ((XamlUserType)xamlType).AddMemberName("OrderText");
                ((XamlUserType)xamlType).AddMemberName("Label");
                ((XamlUserType)xamlType).AddMemberName("ColorBrush");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 144:
                // NorraVio.WinUI.Views.Windows.StartupOnboardingWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_144_StartupOnboardingWindow,
                };
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 145:
                // NorraVio.WinUI.Views.Windows.StudentManagementWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_145_StudentManagementWindow,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 146:
                // NorraVio.WinUI.ViewModels.StudentManagementViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_146_StudentManagementViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 147:
                // NorraVio.WinUI.Views.Windows.TeacherNoteWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_147_TeacherNoteWindow,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).AddMemberName("HasUnsavedChanges");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 148:
                // NorraVio.WinUI.ViewModels.TeacherNoteWindowViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_148_TeacherNoteWindowViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 149:
                // NorraVio.WinUI.Views.Windows.WorksheetPreviewWindow
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"))
                {
                    StaticInitializer = StaticInitializer_149_WorksheetPreviewWindow,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 150:
                // NorraVio.WinUI.ViewModels.WorksheetPreviewViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_150_WorksheetPreviewViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 151:
                // NorraVio.WinUI.Views.WorksheetPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_151_WorksheetPage,
                    StaticInitializer = StaticInitializer_151_WorksheetPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 152:
                // NorraVio.WinUI.ViewModels.WorksheetViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_152_WorksheetViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 153:
                // NorraVio.WinUI.Views.WorksheetStudioPage
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"))
                {
                    Activator = Activate_153_WorksheetStudioPage,
                    StaticInitializer = StaticInitializer_153_WorksheetStudioPage,
                };
                ((XamlUserType)xamlType).AddMemberName("ViewModel");
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 154:
                // NorraVio.WinUI.ViewModels.WorksheetStudioViewModel
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("NorraVio.WinUI.ViewModels.ViewModelBase"))
                {
                    StaticInitializer = StaticInitializer_154_WorksheetStudioViewModel,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                ((XamlUserType)xamlType).SetIsLocalType();
                break;

            case 155:
                // TreeViewNode
                xamlType = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"))
                {
                    Activator = Activate_155_TreeViewNode,
                    StaticInitializer = StaticInitializer_155_TreeViewNode,
                };
                ((XamlUserType)xamlType).AddMemberName("Children");
                ((XamlUserType)xamlType).AddMemberName("Content");
                ((XamlUserType)xamlType).AddMemberName("Depth");
                ((XamlUserType)xamlType).AddMemberName("HasChildren");
                ((XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                ((XamlUserType)xamlType).AddMemberName("IsExpanded");
                ((XamlUserType)xamlType).AddMemberName("Parent");
                ((XamlUserType)xamlType).SetIsBindable();
                break;

            case 156:
                // System.Collections.Generic.IList`1<TreeViewNode>
                xamlType = new XamlUserType(this, typeName, userType, null)
                {
                    StaticInitializer = StaticInitializer_156_IList,
                    CollectionAdd = VectorAdd_156_IList,
                };
                ((XamlUserType)xamlType).SetIsReturnTypeStub();
                break;

            case 157:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
            }
            return xamlType;
        }
    }
}
