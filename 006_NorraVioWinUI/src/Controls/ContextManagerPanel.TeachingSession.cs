/*
 * Turns an import preparation, carried on the clicked button's Tag, into a confirmed teaching
 * sequence. The master file is streamed into the teaching-session service and confirmed, and then
 * each evidence segment is shown in turn for the user to pick its role. A source activity must end
 * with a promoted activity that has exercise segments, or the handler stops with a save-error
 * status. On success it sets a summary status and selects a Materials scope. Only
 * InvalidOperationException is caught; other exception types are not handled here.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;
using Windows.Storage;
using Windows.System;
using Windows.UI.Text;
using NorraVio.WinUI.Services.Import;
using WinRT.Interop;

namespace NorraVio.WinUI.Controls;

/// <summary>
/// The sequence preparation of another code base: it goes through a teaching-session service that
/// this app does not have. The panel's "Prepare for sequence use" item runs PrepareSelectedSegmentsAsync.
/// </summary>
public sealed partial class ContextManagerPanel
{
    private async void PrepareForSequenceUse_Click(object sender, RoutedEventArgs e)
    {
        // A click from anything other than a Button whose Tag is an ImportPreparationResult does
        // nothing.
        if (sender is not Button { Tag: ImportPreparationResult prepared })
        {
            return;
        }

        try
        {
            var originalName = Path.GetFileNameWithoutExtension(prepared.Resource.OriginalFilename);
            using Stream stream = File.OpenRead(prepared.Resource.DeterministicMasterPath);
            // The using declaration keeps the stream open until the try block ends, through every
            // await that follows.
            var context = await App.TeachingSessionService.ImportCompleteTeachingSequenceContextAsync(
                $"default-{AppOperator.Id}",
                originalName,
                prepared.Resource.OriginalQuestion,
                prepared.Resource.OriginalFilename,
                prepared.Resource.SourceReliability,
                stream);
            await App.TeachingSessionService.ConfirmCompleteTeachingSequenceAsync(context.TeachingSessionId!);
            var segments = new List<CorpusSegment>();
            // The segments are asked about one at a time, and each role dialog waits for the
            // previous one to close.
            foreach (var evidenceSegment in await App.TeachingSessionService.GetEvidenceSegmentsAsync(context.TeachingSessionId!, context.PreparedMaterial!.Id))
            {
                var segment = evidenceSegment;
                var defaultRole = ProposePreparedSegmentRole(segment.Text);
                var selection = await ImportPreparationSegmentRoleDialog.ShowAsync(XamlRoot, prepared.Resource.OriginalFilename, segment, defaultRole);
                // The service is called only when the user changed the proposed role, and the
                // segment it returns replaces the local one.
                if (selection.Role != defaultRole)
                {
                    segment = await App.TeachingSessionService.AssignEvidenceSegmentRoleAsync(segment.Id, selection.Role, selection.LearningObjectiveId);
                }

                segments.Add(segment);
            }

            ContextItemId? activityContextItemId = null;
            // A source activity needs at least one segment eligible as a complete activity, and
            // its promotion must return at least one exercise segment id. Otherwise the handler
            // sets the save-error status and returns before any scope is selected.
            if (prepared.Resource.EvidenceClass == ResourceEvidenceClass.SourceActivity)
            {
                if (segments.Any(segment => segment.IsEligibleAsCompleteActivity))
                {
                    var sourceMaterial = await App.TeachingSessionService.PromoteCompleteSourceActivityAsync(context.TeachingSessionId! , prepared.Resource.Id, segments);
                    if (!sourceMaterial.ExerciseSegmentIds.Any())
                    {
                        ViewModel.StatusText = App.TeachingLanguage.T("Import.Workflow.SaveError");
                        return;
                    }
                }
                else
                {
                    ViewModel.StatusText = App.TeachingLanguage.T("Import.Workflow.SaveError");
                    return;
                }
            }
            // For example, five segments with two eligible and three process-clean give
            // "…prepared: 2 explicit exercise pool(s) and 3 clean method segment(s)."
            ViewModel.StatusText = prepared.Resource.EvidenceClass == ResourceEvidenceClass.SourceActivity
                ? $"{prepared.Resource.OriginalFilename} prepared: {segments.Count(segment => segment.IsEligibleAsCompleteActivity)} explicit exercise pool(s) and {segments.Count(segment => segment.IsProcessClean)} clean method segment(s)."
                : $"{prepared.Resource.OriginalFilename} prepared: {segments.Count(segment => segment.IsProcessClean)} process-clean segment(s). No complete activity was promoted.";
            App.ActiveTeachingContextService.SelectScope(
                ActiveScopeLevel.Materials,
                $"{prepared.Resource.OriginalFilename} ready",
                prepared.Resource.OriginalFilename,
                "Preparation approved for sequence/tutor use",
                contextItemId: activityContextItemId);
        }
        catch (InvalidOperationException ex)
        {
            // The status is set before the dialog, so it is already visible while the exception
            // message is shown.
            ViewModel.StatusText = "Preparation rejected and no evidence was saved.";
            await ShowMessageDialogAsync("Preparation could not be saved", ex.Message);
        }
    }
}
