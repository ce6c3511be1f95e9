using System.CodeDom.Compiler;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using NorraVio.WinUI.Controls;
using WinRT;

namespace NorraVio.WinUI.Views;

public sealed partial class ShellPage : Page, IComponentConnector
{
    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2602")]
    [DebuggerNonUserCode]
    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 2:
                NewCommandFlyout = target.As<MenuFlyout>();
                break;
            case 3:
                ((MenuFlyoutItem)target).Click += NewClassroomContext_Click;
                break;
            case 4:
                ((MenuFlyoutItem)target).Click += NewSequenceMenu_Click;
                break;
            case 5:
                ((MenuFlyoutItem)target).Click += NewLessonPlanMenu_Click;
                break;
            case 6:
                ((MenuFlyoutItem)target).Click += ViewMaterialsMenu_Click;
                break;
            case 7:
                ((MenuFlyoutItem)target).Click += NewWorksheetMenu_Click;
                break;
            case 8:
                ((MenuFlyoutItem)target).Click += NewStudentWorkReviewMenu_Click;
                break;
            case 9:
                ((MenuFlyoutItem)target).Click += NewTeachingMaterialReviewMenu_Click;
                break;
            case 10:
                ShellRoot = target.As<Grid>();
                ((UIElement)target).DragOver += ShellRoot_DragOver;
                ((UIElement)target).Drop += ShellRoot_Drop;
                break;
            case 11:
                ShellTopBar = target.As<Grid>();
                ((FrameworkElement)target).SizeChanged += ShellTopBar_SizeChanged;
                break;
            case 12:
                MainNavigationArea = target.As<Grid>();
                ((FrameworkElement)target).SizeChanged += MainNavigationArea_SizeChanged;
                break;
            case 13:
                ContextDragOverlay = target.As<Canvas>();
                break;
            case 14:
                ContextDragPreview = target.As<Border>();
                break;
            case 15:
                ContextDragPreviewTitle = target.As<TextBlock>();
                break;
            case 16:
                ((Button)target).Click += OpenAiSettings_Click;
                break;
            case 17:
                ((Button)target).Click += AppStatusAction_Click;
                break;
            case 18:
                ContextPanelColumn = target.As<ColumnDefinition>();
                break;
            case 19:
                AppNavigationView = target.As<NavigationView>();
                ((NavigationView)target).ItemInvoked += AppNavigationView_ItemInvoked;
                break;
            case 20:
                ContextPanel = target.As<ContextManagerPanel>();
                break;
            case 21:
                AskTiaPanel = target.As<Border>();
                break;
            case 22:
                ((KeyboardAccelerator)target).Invoked += HelpBotEscape_Invoked;
                break;
            case 23:
                HelpMessagesList = target.As<ListView>();
                break;
            case 26:
                HelpQuestionTextBox = target.As<TextBox>();
                break;
            case 27:
                ((Button)target).Click += HelpBotSend_Click;
                break;
            case 28:
                ((Button)target).Click += HelpSuggestion_Click;
                break;
            case 30:
                ((Button)target).Click += HelpBotClose_Click;
                break;
            case 31:
                MainContentHost = target.As<Grid>();
                break;
            case 32:
                ContentFrame = target.As<Frame>();
                break;
            case 33:
                ShellTitleBlock = target.As<StackPanel>();
                break;
            case 34:
                ShellCommandHost = target.As<Border>();
                break;
            case 35:
                HeaderActions = target.As<Border>();
                break;
            case 36:
                ShellContextHost = target.As<Grid>();
                break;
            case 37:
                ContextStack = target.As<Grid>();
                break;
            case 38:
                ShellContextBar = target.As<Border>();
                break;
            case 39:
                MagicFrame = target.As<Border>();
                break;
            case 40:
                MagicButtons = target.As<StackPanel>();
                break;
            case 41:
                ShellAiCommandGroup = target.As<Border>();
                break;
            case 42:
                AskTiaLauncher = target.As<Button>();
                ((Button)target).Click += HelpBotOpen_Click;
                break;
            case 43:
                GenerateCommandButton = target.As<SplitButton>();
                ((SplitButton)target).Click += MagicGenerate_Click;
                ((FrameworkElement)target).Loaded += MagicGenerate_Loaded;
                break;
            case 44:
                GenerateCommandLabel = target.As<TextBlock>();
                break;
            case 45:
                ((MenuFlyoutItem)target).Click += NewMaterialMenu_Click;
                break;
            case 46:
                ((MenuFlyoutItem)target).Click += PowerVaryMaterial_Click;
                break;
            case 47:
                ((MenuFlyoutItem)target).Click += NewWorksheetMenu_Click;
                break;
            case 48:
                ((MenuFlyoutItem)target).Click += NewLessonPlanMenu_Click;
                break;
            case 49:
                ((MenuFlyoutItem)target).Click += NewTeachingMaterialReviewMenu_Click;
                break;
            case 50:
                ((MenuFlyoutItem)target).Click += PowerGenerateStudentFeedbackDraft_Click;
                break;
            case 51:
                ContextGroupIcon = target.As<Border>();
                break;
            case 52:
                ClassroomContextButton = target.As<Button>();
                break;
            case 53:
                ClassroomSequenceSeparator = target.As<TextBlock>();
                break;
            case 54:
                SequenceContextButton = target.As<Button>();
                break;
            case 55:
                SequenceLessonSeparator = target.As<TextBlock>();
                break;
            case 56:
                LessonContextButton = target.As<Button>();
                break;
            case 57:
                ManagerCommandButton = target.As<Button>();
                ((Button)target).Click += ContextButton_Click;
                break;
            case 58:
                LessonContextText = target.As<TextBlock>();
                break;
            case 59:
                LessonContextFlyout = target.As<Flyout>();
                break;
            case 60:
                ((ListViewBase)target).ItemClick += LessonChoice_ItemClick;
                break;
            case 62:
                ((Button)target).Click += NewLessonContext_Click;
                break;
            case 63:
                ((Button)target).Click += EjectLessonContext_Click;
                break;
            case 64:
                ((Button)target).Click += OpenLessonContext_Click;
                break;
            case 65:
                SequenceContextText = target.As<TextBlock>();
                break;
            case 66:
                SequenceContextFlyout = target.As<Flyout>();
                break;
            case 67:
                ((ListViewBase)target).ItemClick += SequenceChoice_ItemClick;
                break;
            case 69:
                ((Button)target).Click += NewSequenceContext_Click;
                break;
            case 70:
                ((Button)target).Click += EjectSequenceContext_Click;
                break;
            case 71:
                ((Button)target).Click += OpenSequenceContext_Click;
                break;
            case 72:
                ClassroomContextText = target.As<TextBlock>();
                break;
            case 73:
                ClassroomContextFlyout = target.As<Flyout>();
                break;
            case 74:
                ((ListViewBase)target).ItemClick += ClassroomChoice_ItemClick;
                break;
            case 75:
                ((Button)target).Click += EjectClassroomContext_Click;
                break;
            case 76:
                ((Button)target).Click += NewClassroomContext_Click;
                break;
            case 77:
                ((Button)target).Click += OpenClassroomContext_Click;
                break;
            case 79:
                QuickContextBox = target.As<Button>();
                break;
            case 80:
                ContextManagerLauncher = target.As<Button>();
                ((Button)target).Click += ContextButton_Click;
                break;
            case 81:
                QuickContextFlyout = target.As<Flyout>();
                break;
            case 82:
                QuickContextPickerPanel = target.As<Grid>();
                break;
            case 83:
                ((ListViewBase)target).ItemClick += ClassroomChoice_ItemClick;
                break;
            case 84:
                ((ListViewBase)target).ItemClick += SequenceChoice_ItemClick;
                break;
            case 85:
                ((ListViewBase)target).ItemClick += LessonChoice_ItemClick;
                break;
            case 86:
                ((Button)target).Click += NewClassroomContext_Click;
                break;
            case 87:
                ((Button)target).Click += NewSequenceContext_Click;
                break;
            case 88:
                ((Button)target).Click += NewLessonContext_Click;
                break;
            case 92:
                ((Button)target).Click += QuickTeachingContext_Click;
                break;
            case 93:
                ShellCommandGroups = target.As<StackPanel>();
                break;
            case 94:
                ShellDocumentCommandGroup = target.As<Border>();
                break;
            case 95:
                ShellEditCommandGroup = target.As<Border>();
                break;
            case 96:
                CutCommandButton = target.As<Button>();
                ((Button)target).Click += PowerCut_Click;
                break;
            case 97:
                CopyCommandButton = target.As<Button>();
                ((Button)target).Click += PowerCopy_Click;
                break;
            case 98:
                PasteCommandButton = target.As<Button>();
                ((Button)target).Click += PowerPaste_Click;
                break;
            case 99:
                MoreCommandButton = target.As<Button>();
                break;
            case 100:
                ((MenuFlyoutItem)target).Click += PowerCut_Click;
                break;
            case 101:
                ((MenuFlyoutItem)target).Click += PowerCopy_Click;
                break;
            case 102:
                ((MenuFlyoutItem)target).Click += PowerPaste_Click;
                break;
            case 103:
                ((MenuFlyoutItem)target).Click += PowerExportStudentVersionDocx_Click;
                break;
            case 104:
                ((MenuFlyoutItem)target).Click += PowerExportTeacherVersionDocx_Click;
                break;
            case 105:
                ((MenuFlyoutItem)target).Click += PowerPrintStudentVersion_Click;
                break;
            case 106:
                ((MenuFlyoutItem)target).Click += PowerPrintTeacherVersion_Click;
                break;
            case 107:
                ((MenuFlyoutItem)target).Click += PowerClearSelection_Click;
                break;
            case 108:
                ((MenuFlyoutItem)target).Click += ClearWorkspaceContextMenu_Click;
                break;
            case 109:
                ((MenuFlyoutItem)target).Click += ReloadContextMenu_Click;
                break;
            case 110:
                ((MenuFlyoutItem)target).Click += PowerPreview_Click;
                break;
            case 111:
                ((MenuFlyoutItem)target).Click += OpenAiSettings_Click;
                break;
            case 112:
                ((MenuFlyoutItem)target).Click += PowerHelpForCurrentPage_Click;
                break;
            case 113:
                ((Button)target).Click += PowerNew_Click;
                break;
            case 114:
                ((Button)target).Click += PowerOpenImport_Click;
                break;
            case 115:
                SaveCommandButton = target.As<Button>();
                ((Button)target).Click += PowerSave_Click;
                break;
            case 116:
                ExportCommandButton = target.As<Button>();
                break;
            case 117:
                ((MenuFlyoutItem)target).Click += PowerExportStudentVersionDocx_Click;
                break;
            case 118:
                ((MenuFlyoutItem)target).Click += PowerExportTeacherVersionDocx_Click;
                break;
            case 119:
                ((MenuFlyoutItem)target).Click += PowerPrintStudentVersion_Click;
                break;
            case 120:
                ((MenuFlyoutItem)target).Click += PowerPrintTeacherVersion_Click;
                break;
            case 121:
                ((MenuFlyoutItem)target).Click += PowerExportReviewedFeedbackDocx_Click;
                break;
            case 122:
                ShellTitleText = target.As<TextBlock>();
                break;
            case 123:
                ShellSubtitleText = target.As<TextBlock>();
                break;
            case 125:
                ((MenuFlyoutItem)target).Click += GettingStartedHelpMenu_Click;
                break;
            case 126:
                ((MenuFlyoutItem)target).Click += DemoScenarioHelpMenu_Click;
                break;
            case 127:
                ((MenuFlyoutItem)target).Click += ContextManagerHelpMenu_Click;
                break;
            case 128:
                ((MenuFlyoutItem)target).Click += PrivacyPassHelpMenu_Click;
                break;
            case 129:
                ((MenuFlyoutItem)target).Click += EldeNorSetupHelpMenu_Click;
                break;
            case 130:
                ((MenuFlyoutItem)target).Click += KeyboardShortcutsHelpMenu_Click;
                break;
            case 131:
                ((MenuFlyoutItem)target).Click += AboutMenu_Click;
                break;
            case 132:
                ((MenuFlyoutItem)target).Click += AiReadinessMenu_Click;
                break;
            case 133:
                ((MenuFlyoutItem)target).Click += OpenAiSettings_Click;
                break;
            case 134:
                ((MenuFlyoutItem)target).Click += StudentDataAiRulesMenu_Click;
                break;
            case 135:
                ((MenuFlyoutItem)target).Click += AddFileToContextMenu_Click;
                break;
            case 136:
                ((MenuFlyoutItem)target).Click += AddWebsiteToContextMenu_Click;
                break;
            case 137:
                ((MenuFlyoutItem)target).Click += AddWikipediaToContextMenu_Click;
                break;
            case 138:
                ((MenuFlyoutItem)target).Click += AddNoteToContextMenu_Click;
                break;
            case 139:
                ((MenuFlyoutItem)target).Click += OpenSelectedContextItemMenu_Click;
                break;
            case 140:
                ((MenuFlyoutItem)target).Click += IncludeSelectedContextItemMenu_Click;
                break;
            case 141:
                ((MenuFlyoutItem)target).Click += IgnoreSelectedContextItemMenu_Click;
                break;
            case 142:
                ((MenuFlyoutItem)target).Click += PauseResumeSelectedContextItemMenu_Click;
                break;
            case 143:
                ((MenuFlyoutItem)target).Click += ReviewSelectedContextItemMenu_Click;
                break;
            case 144:
                ((MenuFlyoutItem)target).Click += EjectSelectedContextItemMenu_Click;
                break;
            case 145:
                ((MenuFlyoutItem)target).Click += DeleteSelectedContextItemMenu_Click;
                break;
            case 146:
                ((MenuFlyoutItem)target).Click += ReloadContextMenu_Click;
                break;
            case 147:
                ((MenuFlyoutItem)target).Click += ClearWorkspaceContextMenu_Click;
                break;
            case 148:
                ((MenuFlyoutItem)target).Click += ExitMenu_Click;
                break;
            case 149:
                ((MenuFlyoutItem)target).Click += CheckForUpdatesMenu_Click;
                break;
            case 150:
                ((MenuFlyoutItem)target).Click += OpenInstallationManagerMenu_Click;
                break;
            case 151:
                ChangeLicenseMenuItem = target.As<MenuFlyoutItem>();
                ((MenuFlyoutItem)target).Click += ChangeLicenseMenu_Click;
                break;
            case 152:
                ((MenuFlyoutItem)target).Click += ExportNorraVioDatabaseMenu_Click;
                break;
            case 153:
                ((MenuFlyoutItem)target).Click += ExportStudentVaultMenu_Click;
                break;
            case 154:
                ((MenuFlyoutItem)target).Click += AddFileToContextMenu_Click;
                break;
            case 155:
                ((MenuFlyoutItem)target).Click += PowerScan_Click;
                break;
            case 156:
                ((MenuFlyoutItem)target).Click += ImportTeachingMaterialMenu_Click;
                break;
            case 157:
                ((MenuFlyoutItem)target).Click += ImportStudentWorkMenu_Click;
                break;
            case 158:
                ((MenuFlyoutItem)target).Click += ImportNorraVioDatabaseMenu_Click;
                break;
            case 159:
                ((MenuFlyoutItem)target).Click += ImportStudentVaultMenu_Click;
                break;
            case 160:
                ((MenuFlyoutItem)target).Click += RecentContextsMenu_Click;
                break;
            case 161:
                ((MenuFlyoutItem)target).Click += RecentMaterialsMenu_Click;
                break;
            case 162:
                ((MenuFlyoutItem)target).Click += RecentWorksheetsMenu_Click;
                break;
            case 163:
                ((MenuFlyoutItem)target).Click += RecentEvaluationsMenu_Click;
                break;
            case 164:
                ((MenuFlyoutItem)target).Click += NewMaterialMenu_Click;
                break;
            case 165:
                ((MenuFlyoutItem)target).Click += NewWorksheetMenu_Click;
                break;
            case 166:
                ((MenuFlyoutItem)target).Click += NewLessonPlanMenu_Click;
                break;
            case 167:
                ((MenuFlyoutItem)target).Click += NewSequenceMenu_Click;
                break;
            case 168:
                ((MenuFlyoutItem)target).Click += NewStudentWorkReviewMenu_Click;
                break;
            case 169:
                ((MenuFlyoutItem)target).Click += NewTeachingMaterialReviewMenu_Click;
                break;
        }
        _contentLoaded = true;
    }
}
