/*
 * Runs the follow-up steps for context materials in the panel: extra processing for a newly
 * imported item (document image analysis, image cropping or audio), renaming, reprocessing, and
 * splitting a Sequence-scope source into segments that the teacher labels by role. Each method
 * works on the view model's selected item and asks for decisions through ContentDialogs shown on
 * the control's XamlRoot. It then passes the work to the view model or writes directly through the
 * repositories resolved from App.Services. Results and refusals are reported through
 * ViewModel.StatusText rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using NorraVio.Repositories;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Controls;

public sealed partial class ContextManagerPanel : UserControl
{
    /// <summary>
    /// Returns true when images were processed or when the crop or audio window was opened, and
    /// false when the user cancels, a handled exception occurs or no step applies.
    /// </summary>
    private async Task<bool> ProcessNewlyAddedItemAsync(ContextItem item, string commandSource)
    {
        // Makes the imported item the current selection before any dialog is shown.
        ViewModel.SelectItem(item);
        try
        {
            // The extension check ignores case, so "Notes.DOCX" also qualifies, but only when its
            // metadata still marks embedded media as pending.
            if (string.Equals(Path.GetExtension(item.FilePath), ".docx", StringComparison.OrdinalIgnoreCase) &&
                ContextDocumentMediaMetadata.IsPending(item.MetadataJson))
            {
                ContentDialogResult confirmation = await new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Process document images",
                    Content = "Document text is already available for generation. Analyze embedded images now? AI results require review.",
                    PrimaryButtonText = "Process",
                    CloseButtonText = "Cancel"
                }.ShowAsync();
                if (confirmation != ContentDialogResult.Primary)
                {
                    return false;
                }
                bool imagesProcessed = await ViewModel.ReprocessItemAsync(item);
                // The details view opens here even though no transcript existed before; the flags
                // request that explicitly.
                OpenDetailsAfterSuccessfulTranscriptProcessing(item, hadTranscriptBeforeProcessing: false, openEvenIfTranscriptAlreadyExisted: true);
                return imagesProcessed;
            }

            // The branches are tried in order and the first match wins, so a .docx with pending
            // media never reaches the crop or audio checks.
            if (ContextManagerViewModel.IsTeacherContextImageCropCandidate(item))
            {
                await OpenCropSelectionWindowAsync(item);
                return true;
            }

            if (ContextManagerViewModel.IsTeacherContextAudioCandidate(item))
            {
                await OpenAudioProcessingDialogAsync(item, commandSource);
                return true;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or
                                             UnauthorizedAccessException or ArgumentException or
                                             NotSupportedException)
        {
            ViewModel.StatusText = "The file was imported, but processing could not be opened. You can process it later from the Context Manager.";
            return false;
        }

        // Reached by items that match none of the branches above.
        ViewModel.StatusText = "The file was imported, but it does not have an additional processing step.";
        return false;
    }

    private async void RenameSelectedMaterialAsync()
    {
        if (!ViewModel.CanRenameSelectedItem)
        {
            ViewModel.StatusText = "Only saved materials can be renamed here.";
            return;
        }
        TextBox titleBox = new()
        {
            Header = "Material title",
            Text = ViewModel.SelectedItem?.DisplayName ?? ""
        };
        // Focus is set on Loaded because the box is only in the visual tree once the dialog shows;
        // selecting all lets typing replace the old title.
        titleBox.Loaded += (_, _) =>
        {
            titleBox.Focus(FocusState.Programmatic);
            titleBox.SelectAll();
        };
        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Rename material",
            Content = titleBox,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // ShowAsync throws InvalidOperationException when another ContentDialog is already open,
        // which the catch turns into a status message.
        try
        {
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                ViewModel.RenameSelectedMaterial(titleBox.Text);
            }
        }
        catch (InvalidOperationException)
        {
            ViewModel.StatusText = "Rename dialog is unavailable right now.";
        }
    }

    /// <summary>
    /// Passes up to three gates before any work starts: the capability check, confirmation for a
    /// teacher-reviewed transcript, and confirmation for pending document media; cancelling any of
    /// them stops without a status change.
    /// </summary>
    private async Task ReprocessSelectedItemAsync()
    {
        if (!ViewModel.CanReprocessSelectedItem)
        {
            ViewModel.StatusText = "Reprocess is not available for this item.";
            return;
        }
        bool allowReprocess = true;
        if (ContextManagerViewModel.HasTeacherReviewedTranscript(ViewModel.SelectedItem))
        {
            allowReprocess = await ConfirmTeacherReviewedReprocessAsync();
        }
        if (!allowReprocess)
        {
            return;
        }
        ContextItem? item = ViewModel.SelectedItem;
        if (item is not null && ContextDocumentMediaMetadata.IsPending(item.MetadataJson))
        {
            ContentDialogResult confirmation = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Process document images",
                Content = "Document text is already available for generation. Analyze embedded images or scanned PDF pages now? AI results require review.",
                PrimaryButtonText = "Process",
                CloseButtonText = "Cancel"
            }.ShowAsync();
            if (confirmation != ContentDialogResult.Primary)
            {
                return;
            }
        }
        // Audio candidates go to the audio dialog instead of direct reprocessing, and no details
        // view is opened from here.
        if (ContextManagerViewModel.IsTeacherContextAudioCandidate(ViewModel.SelectedItem) &&
            ViewModel.SelectedItem is not null)
        {
            await OpenAudioProcessingDialogAsync(
                ViewModel.SelectedItem,
                "context-menu");
            return;
        }
        // The item and its transcript state are captured before the await so the details call can
        // tell whether a transcript existed before processing.
        ContextItem? transcribedItem = ViewModel.SelectedItem;
        string? priorTranscript = transcribedItem?.TranscriptText;
        bool transcriptWasAvailable = !string.IsNullOrWhiteSpace(priorTranscript);
        bool processed = await ViewModel.ReprocessSelectedItemAsync();
        if (processed)
        {
            OpenDetailsAfterSuccessfulTranscriptProcessing(
                transcribedItem,
                transcriptWasAvailable,
                true);
        }
    }

    /// <summary>
    /// Fire-and-forget handoff to the async void method below.
    /// </summary>
    private void PrepareSelectedSegments_Click(object sender, RoutedEventArgs e) => PrepareSelectedSegmentsAsync();

    private async void PrepareSelectedSegmentsAsync()
    {
        ContextItem? item = ViewModel.SelectedItem;
        if (item is null || item.ScopeKind != ContextScopeKind.Sequence)
        {
            ViewModel.StatusText = "Material preparation is available for sources stored in Sequence context.";
            return;
        }
        // Prefers the transcript and falls back to extracted text; a whitespace-only transcript
        // counts as missing.
        string? sourceText = string.IsNullOrWhiteSpace(item.TranscriptText) ? item.ExtractedText : item.TranscriptText;
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            ViewModel.StatusText = "Process this source before preparing it for sequence use.";
            return;
        }
        PreparedMaterialSegmentRepository repository =
            App.Services.GetRequiredService<PreparedMaterialSegmentRepository>();
        // Stored segments are reused so earlier role choices reappear; new proposals are built
        // only when none exist for this material.
        List<PreparedMaterialSegment> proposals = repository.GetMetadataByMaterialIds([item.Id]).ToList();
        if (proposals.Count == 0)
        {
            int searchStart = 0;
            // Line endings are normalized and the text is split on blank lines, so "A\r\n\r\nB"
            // becomes the blocks "A" and "B".
            foreach (string rawBlock in sourceText.Replace("\r\n", "\n", StringComparison.Ordinal)
                         .Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
            {
                string block = rawBlock.Trim();
                if (block.Length == 0)
                {
                    continue;
                }
                // Offsets are searched in the original text, moving forward from the previous
                // block's end, so repeated paragraphs map to successive occurrences: in
                // "Intro\n\nIntro" the second search starts at 5 and finds 7. A block not found
                // verbatim takes the current search position.
                int offset = sourceText.IndexOf(block, searchStart, StringComparison.Ordinal);
                if (offset < 0)
                {
                    offset = searchStart;
                }
                // Clamped so the next search never starts past the end of the text.
                searchStart = Math.Min(sourceText.Length, offset + block.Length);
                // SortOrder is the count before adding, giving 0, 1, 2 and so on. A 100-character
                // block gets a 70-character title (67 characters plus "...") and a 220-character
                // summary limit the same way.
                proposals.Add(new PreparedMaterialSegment
                {
                    MaterialId = item.Id,
                    Title = block.Length <= 70 ? block : block[..67] + "...",
                    SortOrder = proposals.Count,
                    Role = ProposePreparedSegmentRole(block),
                    TextStart = offset,
                    TextLength = block.Length,
                    TranscriptReference = item.Id,
                    OriginalAssetReference = item.FilePath,
                    PageReference = item.DescriptionLine2,
                    Summary = block.Length <= 220 ? block : block[..217] + "...",
                    ReviewState = PreparedSegmentReviewState.Proposed,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                });
            }
        }

        // Keeps each segment paired with its selector so the choices can be read back after the
        // dialog closes.
        List<(PreparedMaterialSegment Segment, RadioButtons Selector)> roleSelectors = new();
        StackPanel content = new() { Spacing = 12, MinWidth = 560, MaxWidth = 680 };
        content.Children.Add(new TextBlock
        {
            Text = "Mark which parts contain learning content, existing exercises, or solutions. NorraVio uses learning content when creating new materials and normally ignores existing exercises and solutions.",
            TextWrapping = TextWrapping.Wrap
        });
        Button markAllTeachingButton = new() { Content = "Mark all as learning content", HorizontalAlignment = HorizontalAlignment.Left };
        content.Children.Add(markAllTeachingButton);
        // The position of each label is the index used by ToTeacherRoleIndex and
        // FromTeacherRoleIndex, so the order must stay aligned with those mappings.
        string[] teacherRoleLabels =
        {
            "Learning content",
            "Existing exercise",
            "Solution",
            "Ignore"
        };
        // Only the first 80 segments get a selector; any later ones are passed to
        // ReplaceForMaterial without being edited here.
        foreach (PreparedMaterialSegment segment in proposals.Take(80))
        {
            RadioButtons selector = new()
            {
                Header = "Use as:",
                ItemsSource = teacherRoleLabels,
                SelectedIndex = ToTeacherRoleIndex(segment.Role),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            roleSelectors.Add((segment, selector));
            // Joins only the non-empty page and crop references, e.g. "Page 3 · Crop 1", and omits
            // the line when both are empty.
            string location = string.Join(" · ", new[] { segment.PageReference, segment.CropReference }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
            StackPanel block = new() { Spacing = 6 };
            block.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(segment.Title) ? $"Section {segment.SortOrder + 1}" : segment.Title,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrWhiteSpace(location))
            {
                block.Children.Add(new TextBlock
                {
                    Text = location,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.DimGray),
                    FontSize = 12
                });
            }
            block.Children.Add(new TextBlock
            {
                Text = segment.Summary,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 5,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            block.Children.Add(selector);
            content.Children.Add(new Border
            {
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LightGray),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Child = block
            });
        }
        // Changes only the on-screen selections; nothing is stored until the primary button is
        // pressed.
        markAllTeachingButton.Click += (_, _) =>
        {
            foreach ((PreparedMaterialSegment segment, RadioButtons selector) in roleSelectors)
            {
                selector.SelectedIndex = ToTeacherRoleIndex(PreparedSegmentRole.TeachingContent);
            }
        };

        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = "Prepare material for this sequence",
            Content = new ScrollViewer { Content = content, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save preparation",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // Cancelling discards everything, including newly proposed segments that were never
        // stored.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // A changed role is flagged as teacher-edited, and every shown segment is published
        // whether or not its role changed.
        foreach ((PreparedMaterialSegment segment, RadioButtons selector) in roleSelectors)
        {
            PreparedSegmentRole selectedRole = FromTeacherRoleIndex(selector.SelectedIndex);
            if (segment.Role != selectedRole)
            {
                segment.Role = selectedRole;
                segment.IsTeacherEdited = true;
            }
            segment.ReviewState = PreparedSegmentReviewState.Published;
            segment.UpdatedAt = DateTime.UtcNow;
        }
        // Replaces the material's whole segment set with the proposal list, including segments
        // that were not shown.
        repository.ReplaceForMaterial(item.Id, proposals);
        item.ProcessingMessage = "Prepared for this sequence";
        item.UpdatedAt = DateTime.UtcNow;
        // Persists the item's new processing message so the preparation state is saved with the
        // item.
        App.Services.GetRequiredService<ContextItemRepository>().UpdateOrInsert(item);
        ViewModel.StatusText = "Preparation saved.";
    }
}
