/*
 * Shows one ContextItem and lets a teacher act on it. Initialize copies the item into bindable
 * text, chooses whether extracted text or a transcript is displayed, loads stored source
 * representations, rebuilds warnings, and then raises change notifications for the computed
 * properties. The actions (rename, edit, accept, reject, save, copy, open original) change the
 * held item or the representation repository, save through ContextManagerService, and recompute
 * the texts they affect. Two review modes exist side by side: when RepresentationItems is
 * non-empty, accept, reject, edit and save act on SelectedRepresentation instead of the item's own
 * transcript. Until Initialize runs, _item is null and most actions return early.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// Computed properties read _item and the backing fields on every get and cache nothing. A computed
/// property only refreshes in the view when Initialize or one of the Raise...Changed helpers names
/// it, so any new derived property must be added to the matching notification list.
/// </summary>
public sealed class ContextItemDetailsViewModel : ViewModelBase
{
    private readonly ClipboardExportService _clipboardExportService;
    private readonly ITranscriptDocumentFormatter _transcriptDocumentFormatter;
    private readonly ContextManagerService _contextManagerService;
    private readonly IAppStatusMessageService _appStatusMessageService;
    private readonly NorraVio.Repositories.ContextSourceRepresentationRepository _representationRepository;
    /// <summary>
    /// The item being shown. It is assigned only by Initialize. Rename, the save paths and the
    /// review paths change its fields in place and then save it through the context manager
    /// service.
    /// </summary>
    private NorraVio.WinUI.Models.ContextItem? _item;
    private ImageSource? _sourcePreviewImage;
    /// <summary>
    /// There are two independent edit modes: one for the transcript or selected representation, and
    /// one for the saved text of web sources. Each has its own buffer, and Initialize clears both.
    /// </summary>
    private bool _isEditingTranscript;
    private bool _isEditingSavedArticleText;
    private bool _showMetadata;
    private RepresentationReviewItem? _selectedRepresentation;
    private string _title = "Context Item Details";
    private string _subtitle = string.Empty;
    private string _scopeText = string.Empty;
    private string _resourceText = string.Empty;
    private string _fileNameText = string.Empty;
    private string _filePathText = string.Empty;
    private string _processingStatusText = string.Empty;
    private string _promptReadinessText = string.Empty;
    private string _reviewStatusText = string.Empty;
    private string _ocrDiagnosticText = string.Empty;
    private string _metadataText = string.Empty;
    private string _extractedText = string.Empty;
    private string _transcriptText = string.Empty;
    /// <summary>
    /// This edit buffer is compared ordinally with _transcriptText to decide CanSaveTranscript and
    /// HasUnsavedTranscriptChanges. Any difference, even a trailing space, counts as a change.
    /// </summary>
    private string _editableTranscriptText = string.Empty;
    /// <summary>
    /// The placeholder shown while no preview image is loaded. Initialize, SetRenderedPdfPreview
    /// and SetPdfPreviewUnavailable replace it.
    /// </summary>
    private string _sourcePreviewText = "Preview is not available for this source yet.";
    private string _statusText = string.Empty;
    private string _editableSavedArticleText = string.Empty;

    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<RepresentationReviewItem> RepresentationItems { get; } = new();

    public ContextItemDetailsViewModel(
        ClipboardExportService clipboardExportService,
        ITranscriptDocumentFormatter transcriptDocumentFormatter,
        ContextManagerService contextManagerService,
        IAppStatusMessageService appStatusMessageService,
        NorraVio.Repositories.ContextSourceRepresentationRepository representationRepository)
    {
        _clipboardExportService = clipboardExportService;
        _transcriptDocumentFormatter = transcriptDocumentFormatter;
        _contextManagerService = contextManagerService;
        _appStatusMessageService = appStatusMessageService;
        _representationRepository = representationRepository;
    }

    /// <summary>
    /// Selecting a non-null representation replaces both TranscriptText and the edit buffer with
    /// its content, so the text area shows that version. Setting null, as happens with an empty
    /// list, leaves the previous transcript in place and raises nothing. For that reason
    /// RefreshRepresentations and Initialize raise the representation properties themselves.
    /// </summary>
    public RepresentationReviewItem? SelectedRepresentation
    {
        get => _selectedRepresentation;
        set
        {
            if (SetProperty(ref _selectedRepresentation, value) && value is not null)
            {
                TranscriptText = value.Content;
                EditableTranscriptText = value.Content;
                StatusText = $"Viewing {value.DisplayText}.";
                RaiseRepresentationPropertiesChanged();
            }
        }
    }

    public bool HasRepresentationReview => RepresentationItems.Count > 0;
    public Visibility RepresentationReviewVisibility => HasRepresentationReview ? Visibility.Visible : Visibility.Collapsed;
    public string RepresentationReviewSummary => SelectedRepresentation is null ? "No reviewed source representation is available." : $"{SelectedRepresentation.TypeText} · {SelectedRepresentation.ReviewText} · {SelectedRepresentation.PreferenceText}";

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string Subtitle
    {
        get => _subtitle;
        private set => SetProperty(ref _subtitle, value);
    }

    public string ScopeText
    {
        get => _scopeText;
        private set => SetProperty(ref _scopeText, value);
    }

    public string ResourceText
    {
        get => _resourceText;
        private set => SetProperty(ref _resourceText, value);
    }

    public string FileNameText
    {
        get => _fileNameText;
        private set => SetProperty(ref _fileNameText, value);
    }

    /// <summary>
    /// FilePathVisibility is derived from this text and is raised nowhere else, so it is raised
    /// here on every real change.
    /// </summary>
    public string FilePathText
    {
        get => _filePathText;
        private set
        {
            if (SetProperty(ref _filePathText, value))
            {
                RaisePropertyChanged(nameof(FilePathVisibility));
            }
        }
    }

    public string ProcessingStatusText
    {
        get => _processingStatusText;
        private set => SetProperty(ref _processingStatusText, value);
    }

    public string PromptReadinessText
    {
        get => _promptReadinessText;
        private set => SetProperty(ref _promptReadinessText, value);
    }

    public string ReviewStatusText
    {
        get => _reviewStatusText;
        private set => SetProperty(ref _reviewStatusText, value);
    }

    public string OcrDiagnosticText
    {
        get => _ocrDiagnosticText;
        private set
        {
            if (SetProperty(ref _ocrDiagnosticText, value))
            {
                RaisePropertyChanged(nameof(OcrDiagnosticVisibility));
            }
        }
    }

    public string MetadataText
    {
        get => _metadataText;
        private set => SetProperty(ref _metadataText, value);
    }

    public string ExtractedText
    {
        get => _extractedText;
        private set
        {
            if (SetProperty(ref _extractedText, value))
            {
                RaiseContentPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// This setter raises only the content group. Callers that also change review state raise the
    /// transcript-edit group themselves, because CanAcceptTranscript, CanRejectTranscript and
    /// CanEditTranscript read this text as well.
    /// </summary>
    public string TranscriptText
    {
        get => _transcriptText;
        private set
        {
            if (SetProperty(ref _transcriptText, value))
            {
                RaiseContentPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// The public setter supports two-way binding from the editor. Each change re-raises the edit
    /// group, so Save becomes available as soon as the buffer differs from TranscriptText and
    /// becomes unavailable again when it matches exactly.
    /// </summary>
    public string EditableTranscriptText
    {
        get => _editableTranscriptText;
        set
        {
            if (SetProperty(ref _editableTranscriptText, value))
            {
                RaiseTranscriptEditPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// The public setter supports two-way binding for the saved-article editor. A change re-raises
    /// the saved-article group, including HasUnsavedTranscriptChanges, which also covers article
    /// edits.
    /// </summary>
    public string EditableSavedArticleText
    {
        get => _editableSavedArticleText;
        set
        {
            if (SetProperty(ref _editableSavedArticleText, value))
            {
                RaiseSavedArticleEditPropertiesChanged();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// All four visibilities below depend only on whether an image is loaded, so each is raised
    /// whenever the image reference changes.
    /// </summary>
    public ImageSource? SourcePreviewImage
    {
        get => _sourcePreviewImage;
        private set
        {
            if (SetProperty(ref _sourcePreviewImage, value))
            {
                RaisePropertyChanged(nameof(SourcePreviewImageVisibility));
                RaisePropertyChanged(nameof(SourcePreviewPlaceholderVisibility));
                RaisePropertyChanged(nameof(ImagePreviewPanelVisibility));
                RaisePropertyChanged(nameof(CompactSourcePreviewVisibility));
            }
        }
    }

    public string SourcePreviewText
    {
        get => _sourcePreviewText;
        private set => SetProperty(ref _sourcePreviewText, value);
    }
    public string CompactReviewInstruction => ResolveCompactReviewInstruction(_item);
    public Visibility CompactReviewInstructionVisibility => IsWebTextSource ? Visibility.Collapsed : Visibility.Visible;
    public string ReviewStatusTagText => ResolveReviewStatusTagText(_item);
    public Brush ReviewStatusTagBackground => ResolveReviewStatusTagBrush(_item).Background;
    public Brush ReviewStatusTagForeground => ResolveReviewStatusTagBrush(_item).Foreground;
    /// <summary>
    /// The heading is chosen in priority order: extracted document text first, then a
    /// teacher-reviewed transcript, then an AI-generated one, and otherwise the plain label. In the
    /// reviewed and AI branches, the audio-candidate check picks audio or image wording. For
    /// example, an audio item whose AI transcript has not been reviewed gets the "AI-generated
    /// audio transcript - teacher review required" heading.
    /// </summary>
    public string TranscriptHeading => HasExtractedDocumentText(_item)
        ? "Extracted document text"
        : IsTeacherReviewedTranscript()
            ? ContextManagerViewModel.IsTeacherContextAudioCandidate(_item) ? "Teacher-reviewed transcript from audio" : "Teacher-reviewed transcript from image"
            : _item?.IsAiGeneratedTranscript == true
                ? ContextManagerViewModel.IsTeacherContextAudioCandidate(_item)
                    ? "AI-generated audio transcript - teacher review required"
                    : "AI-generated transcript - teacher review required"
                : "Transcript";
    public bool CanOpenOriginal => !string.IsNullOrWhiteSpace(_item?.FilePath);
    /// <summary>
    /// Each Wikipedia, Commons and website visibility parses MetadataJson again on every get. The
    /// Initialize notifications are what cause these to be re-read for a new item.
    /// </summary>
    public Visibility GenericOriginalVisibility => WikipediaSourceInformationReader.Read(_item?.MetadataJson).IsWikipedia ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WebsiteActionsVisibility => IsWebsiteSource(_item) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WikipediaActionsVisibility => WikipediaSourceInformationReader.Read(_item?.MetadataJson).IsWikipedia ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CommonsActionsVisibility => WikimediaCommonsSourceInformation.Read(_item?.MetadataJson).IsCommons ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// N0 formats the byte count with the current culture's group separators and no decimals. Lines
    /// with blank fields are kept as empty lines here, unlike in WikipediaDetailsText.
    /// </summary>
    public string CommonsDetailsText
    {
        get
        {
            var info = WikimediaCommonsSourceInformation.Read(_item?.MetadataJson);
            return info.IsCommons
                ? $"Wikimedia Commons {info.MediaKind}\n{info.Title}\n{info.Creator}\n{info.Licence}\n{info.Attribution}\n{info.MimeType} · {info.FileSizeBytes:N0} bytes\nSHA-256: {info.LocalSha256}"
                : string.Empty;
        }
    }
    /// <summary>
    /// This is visible only for web pages that are not Wikipedia articles. An item that is both
    /// shows the Wikipedia actions and not the generic website ones.
    /// </summary>
    public Visibility GenericWebsiteActionsVisibility => IsWebsiteSource(_item) && !WikipediaSourceInformationReader.Read(_item?.MetadataJson).IsWikipedia ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Optional lines become null and are removed by the filter before joining. The revision and
    /// licence lines always fall back to an "unavailable" sentence, so every Wikipedia item shows
    /// at least the provider, revision and licence lines. Attribution comes last and is dropped
    /// when blank.
    /// </summary>
    public string WikipediaDetailsText
    {
        get
        {
            var info = WikipediaSourceInformationReader.Read(_item?.MetadataJson);
            if (!info.IsWikipedia)
            {
                return string.Empty;
            }

            var lines = new[]
            {
                "Provider: Wikipedia",
                string.IsNullOrWhiteSpace(info.LanguageDisplayName) ? null : $"Edition: {info.LanguageDisplayName} ({info.EditionHost})",
                string.IsNullOrWhiteSpace(info.CanonicalTitle) ? null : $"Article: {info.CanonicalTitle}",
                info.PageId is > 0 ? $"Page ID: {info.PageId}" : null,
                info.RevisionId is > 0 ? $"Revision: {info.RevisionId}" : "Revision metadata was unavailable.",
                string.IsNullOrWhiteSpace(info.LicenseName) ? "Licence metadata was unavailable." : $"Licence: {info.LicenseName}",
                info.WasEditedByTeacher ? "Saved text was edited by a teacher." : null,
                info.Attribution
            };

            return string.Join("\n", lines.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!));
        }
    }
    /// <summary>
    /// Builds the whole details text only to test whether it is empty. For any Wikipedia item it is
    /// not empty, because the provider line is always present.
    /// </summary>
    public Visibility WikipediaDetailsVisibility => !string.IsNullOrWhiteSpace(WikipediaDetailsText) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ReviewStatusVisibility => IsWebsiteSource(_item) ? Visibility.Collapsed : Visibility.Visible;
    public bool IsWikipediaSource => WikipediaSourceInformationReader.Read(_item?.MetadataJson).IsWikipedia;
    /// <summary>
    /// Either Wikipedia or generic website metadata makes the item web text. This one flag swaps
    /// the web-text layout for the generic one and hides the transcript review footer and the
    /// technical review status.
    /// </summary>
    public bool IsWebTextSource => IsWikipediaSource || IsWebsiteSource(_item);
    public Visibility TechnicalReviewStatusVisibility => IsWebTextSource ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WikipediaContentVisibility => IsWebTextSource ? Visibility.Visible : Visibility.Collapsed;
    public Visibility GenericContentVisibility => IsWebTextSource ? Visibility.Collapsed : Visibility.Visible;
    public bool IsAudioSource => ContextItemMediaKindResolver.IsAudioContextItem(_item);
    public Visibility AudioPreviewPanelVisibility => IsAudioSource ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// There are three preview states. An audio item shows only the audio panel. A non-audio item
    /// with a loaded image shows the image panel. Anything else shows the compact preview.
    /// </summary>
    public Visibility ImagePreviewPanelVisibility => !IsAudioSource && SourcePreviewImage is not null
        ? Visibility.Visible
        : Visibility.Collapsed;
    public Visibility CompactSourcePreviewVisibility => IsAudioSource || SourcePreviewImage is not null
        ? Visibility.Collapsed
        : Visibility.Visible;
    /// <summary>
    /// While editing, this shows the edit buffer so the view reflects typed changes. Otherwise it
    /// shows the stored extracted text.
    /// </summary>
    public string SavedArticleText => IsEditingSavedArticleText ? EditableSavedArticleText : ExtractedText;
    public bool IsEditingSavedArticleText
    {
        get => _isEditingSavedArticleText;
        private set
        {
            if (SetProperty(ref _isEditingSavedArticleText, value))
            {
                RaiseSavedArticleEditPropertiesChanged();
            }
        }
    }
    public bool CanEditSavedArticleText => IsWebTextSource && !IsEditingSavedArticleText;
    /// <summary>
    /// Uses an ordinal comparison with the stored text, so reverting the buffer to exactly the
    /// original makes save unavailable again. HasUnsavedSavedArticleTextChanges uses the same test.
    /// </summary>
    public bool CanSaveSavedArticleText => IsEditingSavedArticleText && !string.Equals(EditableSavedArticleText, ExtractedText, StringComparison.Ordinal);
    public bool HasUnsavedSavedArticleTextChanges => IsEditingSavedArticleText && !string.Equals(EditableSavedArticleText, ExtractedText, StringComparison.Ordinal);
    public Visibility EditSavedArticleTextVisibility => CanEditSavedArticleText ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SavedArticleEditActionsVisibility => IsEditingSavedArticleText ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// This is shorter than WikipediaDetailsText. Here the revision line is left out entirely when
    /// no positive revision id exists, and the result is empty for items that are not Wikipedia
    /// articles.
    /// </summary>
    public string WikipediaSourceSummary
    {
        get
        {
            var info = WikipediaSourceInformationReader.Read(_item?.MetadataJson);
            if (!info.IsWikipedia)
            {
                return string.Empty;
            }

            var lines = new[]
            {
                string.IsNullOrWhiteSpace(info.LanguageDisplayName) ? null : $"Wikipedia edition: {info.LanguageDisplayName}",
                string.IsNullOrWhiteSpace(info.CanonicalTitle) ? null : $"Article: {info.CanonicalTitle}",
                info.RevisionId is > 0 ? $"Revision: {info.RevisionId}" : null,
                info.WasEditedByTeacher ? "Saved text edited by teacher." : null
            };

            return string.Join("\n", lines.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }

    public string SavedTextHeading => IsWikipediaSource ? "Saved article text" : "Saved website text";
    /// <summary>
    /// Wikipedia metadata is tried first, then generic web page metadata. The web page timestamp is
    /// a DateTime, so it is marked as UTC before being wrapped in a DateTimeOffset. An Unspecified
    /// value would otherwise take the local offset and shift the shown time. A default timestamp
    /// counts as unknown and gives the undated wording.
    /// </summary>
    public string WebTextSourceSummary
    {
        get
        {
            if (IsWikipediaSource)
            {
                var retrievedAt = WikipediaSourceInformationReader.Read(_item?.MetadataJson).RetrievedAtUtc;
                return retrievedAt is { } value ? $"Wikipedia article, downloaded on {FormatRetrievedAt(value)}" : "Saved Wikipedia article";
            }

            if (WebPageMetadata.TryRead(_item?.MetadataJson, out var metadata) && metadata.RetrievedAtUtc != default)
            {
                return $"Website snapshot, downloaded on {FormatRetrievedAt(new DateTimeOffset(DateTime.SpecifyKind(metadata.RetrievedAtUtc, DateTimeKind.Utc)))}";
            }

            return "Saved website snapshot";
        }
    }
    private static bool IsWebsiteSource(ContextItem? item) => WebPageMetadata.IsWebPage(item?.MetadataJson);

    public bool CanReprocess => ContextManagerViewModel.CanReprocessItem(_item);
    public bool HasTeacherReviewedTranscript => ContextManagerViewModel.HasTeacherReviewedTranscript(_item);
    public bool CanProcessSelectedArea => ContextManagerViewModel.IsTeacherContextImageCropCandidate(_item);
    public bool CanCopyExtractedText => !string.IsNullOrWhiteSpace(ExtractedText);
    public bool CanCopyTranscript => !string.IsNullOrWhiteSpace(TranscriptText);
    /// <summary>
    /// This works in two modes. Without representations, accepting needs a non-blank transcript
    /// that is not yet teacher-reviewed and not rejected, on an item that is not showing extracted
    /// document text, with no edit in progress. With representations, only the edit state and the
    /// selected item's own CanAccept decide, and the item-level rejection metadata is ignored.
    /// </summary>
    public bool CanAcceptTranscript => !HasRepresentationReview
        ? !HasExtractedDocumentText(_item) && !IsEditingTranscript && !string.IsNullOrWhiteSpace(TranscriptText) && !IsTeacherReviewedTranscript() && !ContextTranscriptReviewMetadata.IsRejected(_item?.MetadataJson)
        : !IsEditingTranscript && (SelectedRepresentation?.CanAccept ?? false);
    /// <summary>
    /// Mirrors the accept rule but does not require an unreviewed transcript. A transcript that a
    /// teacher has already accepted can therefore still be rejected in the single-transcript mode.
    /// </summary>
    public bool CanRejectTranscript => !HasRepresentationReview
        ? !HasExtractedDocumentText(_item) && !IsEditingTranscript && !string.IsNullOrWhiteSpace(TranscriptText) && !ContextTranscriptReviewMetadata.IsRejected(_item?.MetadataJson)
        : !IsEditingTranscript && (SelectedRepresentation?.CanReject ?? false);
    /// <summary>
    /// In the single-transcript mode, editing is offered only for image-crop or audio candidates
    /// that have transcript text. In the representation mode, it follows the selected version's
    /// CanEdit.
    /// </summary>
    public bool CanEditTranscript => !HasRepresentationReview
        ? !IsEditingTranscript &&
          (ContextManagerViewModel.IsTeacherContextImageCropCandidate(_item) ||
           ContextManagerViewModel.IsTeacherContextAudioCandidate(_item)) &&
          !string.IsNullOrWhiteSpace(TranscriptText)
        : !IsEditingTranscript && (SelectedRepresentation?.CanEdit ?? false);
    /// <summary>
    /// The comparison is ordinal, so entering edit mode without typing, or typing and then undoing
    /// back to the same text, keeps Save unavailable.
    /// </summary>
    public bool CanSaveTranscript
    {
        get
        {
            return IsEditingTranscript &&
                   !string.Equals(EditableTranscriptText, TranscriptText, StringComparison.Ordinal);
        }
    }
    public bool CanCancelTranscriptEdit => IsEditingTranscript;
    public bool IsTranscriptReadOnly => !IsEditingTranscript;

    public bool IsEditingTranscript
    {
        get => _isEditingTranscript;
        private set
        {
            if (SetProperty(ref _isEditingTranscript, value))
            {
                RaiseTranscriptEditPropertiesChanged();
            }
        }
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this means "(transcript edit with a changed buffer) or
    /// (unsaved article text)". Either kind of pending edit counts, which is why
    /// RaiseSavedArticleEditPropertiesChanged also raises this property.
    /// </summary>
    public bool HasUnsavedTranscriptChanges => IsEditingTranscript &&
                                               !string.Equals(EditableTranscriptText, TranscriptText, StringComparison.Ordinal) ||
                                               HasUnsavedSavedArticleTextChanges;

    /// <summary>
    /// Offered only for audio candidates when no edit is in progress. The trigger is the substring
    /// "Segment " in any letter case anywhere in the displayed transcript.
    /// </summary>
    public bool CanCombineSegments =>
        !IsEditingTranscript &&
        ContextManagerViewModel.IsTeacherContextAudioCandidate(_item) &&
        TranscriptText.Contains("Segment ", StringComparison.OrdinalIgnoreCase);

    public string MetadataButtonText => ShowMetadata ? "Hide metadata" : "Show metadata";

    public bool ShowMetadata
    {
        get => _showMetadata;
        private set
        {
            if (SetProperty(ref _showMetadata, value))
            {
                RaisePropertyChanged(nameof(MetadataVisibility));
                RaisePropertyChanged(nameof(MetadataButtonText));
            }
        }
    }

    public Visibility FilePathVisibility => string.IsNullOrWhiteSpace(FilePathText) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WarningsVisibility => Warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OcrDiagnosticVisibility => string.IsNullOrWhiteSpace(OcrDiagnosticText) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ExtractedTextVisibility => CanCopyExtractedText ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TranscriptVisibility => CanCopyTranscript ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TranscriptPanelVisibility => IsDeterministicPdfWithoutTranscript()
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility MetadataVisibility => ShowMetadata ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EditTranscriptButtonVisibility => CanEditTranscript ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AcceptTranscriptButtonVisibility => CanAcceptTranscript ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Requires an image-crop candidate with no edit in progress and a stored review status equal
    /// to "GeneratedNeedsReview", compared case-insensitively. The status is read from the item,
    /// not from the displayed text.
    /// </summary>
    public Visibility BackToProcessButtonVisibility =>
        CanProcessSelectedArea &&
        !IsEditingTranscript &&
        string.Equals(ContextTranscriptReviewMetadata.GetReviewStatus(_item?.MetadataJson, _item?.TranscriptText), "GeneratedNeedsReview", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;
    public Visibility RejectTranscriptButtonVisibility => CanRejectTranscript ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SaveTranscriptButtonVisibility => IsEditingTranscript ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The footer is hidden for web text, and also when there is neither displayed transcript text
    /// nor a representation list to review.
    /// </summary>
    public Visibility ReviewFooterVisibility => IsWebTextSource || (!CanCopyTranscript && !HasRepresentationReview)
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility NormalReviewActionsVisibility => IsEditingTranscript ? Visibility.Collapsed : Visibility.Visible;
    public Visibility EditingReviewActionsVisibility => IsEditingTranscript ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Offered only when nothing is shown as a transcript and the item can be reprocessed.
    /// </summary>
    public Visibility InitialProcessButtonVisibility => !CanCopyTranscript && CanReprocess
        ? Visibility.Visible
        : Visibility.Collapsed;
    public Visibility OpenOriginalActionVisibility => CanOpenOriginal ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CombineSegmentsButtonVisibility => CanCombineSegments ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Shows the empty-state message only when neither extracted text nor a transcript has any
    /// non-blank content.
    /// </summary>
    public Visibility EmptyTextVisibility => CanCopyExtractedText || CanCopyTranscript ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SourcePreviewImageVisibility => SourcePreviewImage is not null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SourcePreviewPlaceholderVisibility => SourcePreviewImage is not null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The order of steps matters. TranscriptText is set before LoadRepresentations, so a selected
    /// representation then overwrites both the displayed transcript and the edit buffer. Both edit
    /// modes are switched off after that, which discards leftover edit state from a previous item.
    /// The cleaner's out parameter returns a metadata header that appears only inside MetadataText.
    /// The long notification list covers computed properties that read _item directly and have no
    /// setter of their own.
    /// </summary>
    public void Initialize(ContextItem item)
    {
        var totalStopwatch = Stopwatch.StartNew();
        _item = item;
        // A blank display name falls back to the default title, matching the field's initial
        // value.
        Title = string.IsNullOrWhiteSpace(item.DisplayName) ? "Context Item Details" : item.DisplayName;
        Subtitle = item.HintText;
        ScopeText = $"{item.ScopeBadgeText} / {item.PersistenceBadgeText} / {item.UseModeBadgeText}";
        ResourceText = $"{item.SourceKind} / {item.FileTypeLabel} / {item.MimeType ?? "unknown format"}";
        // Uses the file name part of the path when there is one. Otherwise it uses the display
        // name, so items without files still show a label.
        FileNameText = string.IsNullOrWhiteSpace(item.FilePath)
            ? item.DisplayName
            : Path.GetFileName(item.FilePath);
        FilePathText = item.FilePath ?? string.Empty;
        ProcessingStatusText = $"{item.ProcessingBadgeText} / {item.ContentStatusText} / {item.UseStatusText}";
        PromptReadinessText = ResolvePromptReadiness(item);
        ReviewStatusText = ResolveReviewStatusText(item);
        OcrDiagnosticText = ResolveOcrDiagnosticText(item);
        SourcePreviewImage = BuildSourcePreviewImage(item);
        SourcePreviewText = ResolveSourcePreviewText(item);
        var rawDisplayText = ResolveDisplaySourceText(item);
        // ResolveDisplaySourceText returns the extracted document text or the stored transcript.
        // Either one goes through the teacher-facing cleaner and then the review-display
        // normalisation before it is shown.
        var transcriptText = ContextTranscriptReviewMetadata.NormalizeTranscriptForReviewDisplay(
            AudioTranscriptTextCleaner.BuildTeacherFacingTranscript(
                rawDisplayText,
                out var metadataHeader));
        MetadataText = BuildMetadataText(
            item,
            metadataHeader);
        ExtractedText = item.ExtractedText ?? string.Empty;
        TranscriptText = transcriptText;
        EditableTranscriptText = TranscriptText;
        LoadRepresentations(item);
        IsEditingTranscript = false;
        EditableSavedArticleText = ExtractedText;
        IsEditingSavedArticleText = false;
        ShowMetadata = false;
        // Warnings is rebuilt in place so the bound collection instance stays the same.
        // WarningsVisibility is derived from Count, which the collection's own change events do
        // not raise, so it is raised explicitly after the loop.
        Warnings.Clear();
        foreach (var warning in BuildWarnings(item))
        {
            Warnings.Add(warning);
        }

        RaisePropertyChanged(nameof(WarningsVisibility));
        RaisePropertyChanged(nameof(TranscriptHeading));
        RaisePropertyChanged(nameof(CanOpenOriginal));
        RaisePropertyChanged(nameof(OpenOriginalActionVisibility));
        RaisePropertyChanged(nameof(GenericOriginalVisibility));
        RaisePropertyChanged(nameof(WebsiteActionsVisibility));
        RaisePropertyChanged(nameof(WikipediaActionsVisibility));
        RaisePropertyChanged(nameof(CommonsActionsVisibility));
        RaisePropertyChanged(nameof(CommonsDetailsText));
        RaisePropertyChanged(nameof(GenericWebsiteActionsVisibility));
        RaisePropertyChanged(nameof(WikipediaDetailsText));
        RaisePropertyChanged(nameof(WikipediaDetailsVisibility));
        RaisePropertyChanged(nameof(ReviewStatusVisibility));
        RaisePropertyChanged(nameof(TechnicalReviewStatusVisibility));
        RaisePropertyChanged(nameof(IsWikipediaSource));
        RaisePropertyChanged(nameof(IsWebTextSource));
        RaisePropertyChanged(nameof(WikipediaContentVisibility));
        RaisePropertyChanged(nameof(GenericContentVisibility));
        RaisePropertyChanged(nameof(IsAudioSource));
        RaisePropertyChanged(nameof(AudioPreviewPanelVisibility));
        RaisePropertyChanged(nameof(ImagePreviewPanelVisibility));
        RaisePropertyChanged(nameof(CompactSourcePreviewVisibility));
        RaisePropertyChanged(nameof(TranscriptPanelVisibility));
        RaisePropertyChanged(nameof(SavedArticleText));
        RaisePropertyChanged(nameof(WikipediaSourceSummary));
        RaisePropertyChanged(nameof(SavedTextHeading));
        RaisePropertyChanged(nameof(WebTextSourceSummary));
        RaiseSavedArticleEditPropertiesChanged();
        RaisePropertyChanged(nameof(CanReprocess));
        RaisePropertyChanged(nameof(HasTeacherReviewedTranscript));
        RaisePropertyChanged(nameof(CanProcessSelectedArea));
        RaisePropertyChanged(nameof(CompactReviewInstruction));
        RaisePropertyChanged(nameof(CompactReviewInstructionVisibility));
        RaisePropertyChanged(nameof(ReviewStatusTagText));
        RaisePropertyChanged(nameof(ReviewStatusTagBackground));
        RaisePropertyChanged(nameof(ReviewStatusTagForeground));
        RaisePropertyChanged(nameof(BackToProcessButtonVisibility));
        RaiseTranscriptEditPropertiesChanged();
        RaiseRepresentationPropertiesChanged();
        // Cleared last, because selecting a representation during LoadRepresentations sets a
        // "Viewing ..." message that should not carry over when the item opens.
        StatusText = string.Empty;
        totalStopwatch.Stop();
    }

    /// <summary>
    /// Replaces the "Loading PDF preview..." placeholder with a rendered page image. The path must
    /// be absolute, because new Uri throws UriFormatException for a relative path. Setting the
    /// image switches the placeholder and compact preview visibilities through the
    /// SourcePreviewImage setter.
    /// </summary>
    public void SetRenderedPdfPreview(string imagePath, int pageNumber, int pageCount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        SourcePreviewImage = new BitmapImage(new Uri(imagePath));
        SourcePreviewText = $"PDF page {pageNumber} of {pageCount}";
    }

    /// <summary>
    /// Rebuilds the list from the repository. A SqliteException is swallowed and keeps only the
    /// items added before the failure, often none. An empty list makes HasRepresentationReview
    /// false and the view falls back to the single-transcript mode. Selection falls through in
    /// order: the requested id, the preferred version, the first one needing review, and then the
    /// first item. An empty list selects null.
    /// </summary>
    private void LoadRepresentations(ContextItem item, string? selectRepresentationId = null)
    {
        RepresentationItems.Clear();
        try
        {
            foreach (var representation in _representationRepository.GetByContextItemId(item.Id))
            {
                RepresentationItems.Add(RepresentationReviewItem.From(representation));
            }
        }
        catch (SqliteException)
        {
        }

        SelectedRepresentation = RepresentationItems.FirstOrDefault(value =>
                                     value.RepresentationId == selectRepresentationId)
                                 ?? RepresentationItems.FirstOrDefault(value => value.IsPreferred)
                                 ?? RepresentationItems.FirstOrDefault(value => value.RequiresReview)
                                 ?? RepresentationItems.FirstOrDefault();
    }

    /// <summary>
    /// Does nothing before Initialize. After reloading it raises the representation group, because
    /// the SelectedRepresentation setter raises nothing when the new selection is null.
    /// </summary>
    private void RefreshRepresentations(string? selectRepresentationId = null)
    {
        if (_item is null)
        {
            return;
        }

        LoadRepresentations(_item, selectRepresentationId);
        RaiseRepresentationPropertiesChanged();
    }

    /// <summary>
    /// Accept, reject, edit and the heading are included because each switches between the two
    /// review modes based on HasRepresentationReview.
    /// </summary>
    private void RaiseRepresentationPropertiesChanged()
    {
        RaisePropertyChanged(nameof(HasRepresentationReview));
        RaisePropertyChanged(nameof(RepresentationReviewVisibility));
        RaisePropertyChanged(nameof(RepresentationReviewSummary));
        RaisePropertyChanged(nameof(CanAcceptTranscript));
        RaisePropertyChanged(nameof(CanRejectTranscript));
        RaisePropertyChanged(nameof(CanEditTranscript));
        RaisePropertyChanged(nameof(ReviewFooterVisibility));
        RaisePropertyChanged(nameof(TranscriptHeading));
        RaisePropertyChanged(nameof(AcceptTranscriptButtonVisibility));
        RaisePropertyChanged(nameof(RejectTranscriptButtonVisibility));
        RaisePropertyChanged(nameof(EditTranscriptButtonVisibility));
    }

    /// <summary>
    /// Removing the image brings back the placeholder. A blank message falls back to a generic
    /// sentence so the placeholder is never empty.
    /// </summary>
    public void SetPdfPreviewUnavailable(string message)
    {
        SourcePreviewImage = null;
        SourcePreviewText = string.IsNullOrWhiteSpace(message)
            ? "PDF preview is unavailable."
            : message;
    }

    /// <summary>
    /// Stores the item's current transcript as a new reprocessed representation, after removing the
    /// legacy header and trimming. It writes nothing when there is no item, when the stripped text
    /// is blank, or when an existing representation has exactly the same content under an ordinal
    /// comparison, so repeating the call after one reprocess adds one version. Repository
    /// exceptions are not caught here. RepresentationItems is not reloaded by this method.
    /// </summary>
    public void CaptureGeneratedRepresentation()
    {
        if (_item is null || string.IsNullOrWhiteSpace(_item.TranscriptText))
        {
            return;
        }

        var content = ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(_item.TranscriptText).Trim();
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        var existing = _representationRepository.GetByContextItemId(_item.Id);
        if (existing.Any(value => string.Equals(value.Content, content, StringComparison.Ordinal)))
        {
            return;
        }

        // Kind follows the audio check. The fingerprint falls back to the item id when there is no
        // file path. Version is one more than the highest existing version: versions 1 and 3 give
        // 4, and no rows give 1.
        _representationRepository.AddReprocessed(new ContextSourceRepresentation
        {
            ContextItemId = _item.Id,
            Kind = IsAudioSource ? SourceRepresentationKind.AudioTranscript : SourceRepresentationKind.OcrText,
            Content = content,
            SourceFingerprint = _item.FilePath ?? _item.Id,
            ProducerKind = SourceRepresentationProducerKind.EldeNor,
            ProducerIdentity = "Local processing",
            ProcessingMethod = "Reprocess",
            CreatedAtUtc = DateTimeOffset.UtcNow,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Version = existing.Count == 0 ? 1 : existing.Max(value => value.Version) + 1
        });
    }

    /// <summary>
    /// Trims the input first. A blank name, or a name identical under an ordinal comparison, leaves
    /// the item untouched and reports "Name unchanged."; a change in letter case alone counts as a
    /// new name. The item is saved before Title changes, so the header shows the new name only
    /// after a save that did not throw.
    /// </summary>
    public void Rename(string newDisplayName)
    {
        if (_item is null)
        {
            return;
        }

        var normalized = newDisplayName.Trim();
        if (normalized.Length == 0 || string.Equals(normalized, _item.DisplayName, StringComparison.Ordinal))
        {
            StatusText = "Name unchanged.";
            return;
        }

        _item.DisplayName = normalized;
        _item.UpdatedAt = DateTime.UtcNow;
        _contextManagerService.PersistUpdatedItem(_item);
        Title = normalized;
        StatusText = "Name updated.";
    }

    public void CopyExtractedText()
    {
        CopyText(ExtractedText, "Extracted text copied to clipboard.");
    }

    /// <summary>
    /// Ignored for sources that are not web text. The buffer is reloaded from the stored text
    /// before edit mode starts, so text left from an earlier cancelled edit cannot reappear.
    /// </summary>
    public void EditSavedArticleText()
    {
        if (!IsWebTextSource)
        {
            return;
        }

        EditableSavedArticleText = ExtractedText;
        IsEditingSavedArticleText = true;
        StatusText = IsWikipediaSource
            ? "You are editing the saved local copy of this Wikipedia article."
            : "You are editing the saved local copy of this website.";
    }

    /// <summary>
    /// Restores the buffer before leaving edit mode, so SavedArticleText switches back to the
    /// stored text that was already shown. Calling it while not editing only resets the buffer and
    /// the status.
    /// </summary>
    public void CancelSavedArticleTextEdit()
    {
        EditableSavedArticleText = ExtractedText;
        IsEditingSavedArticleText = false;
        StatusText = "Saved article text edits discarded.";
    }

    /// <summary>
    /// Writes the buffer into the item, marks the metadata as teacher-edited, and saves. Any
    /// exception puts the previous ExtractedText and MetadataJson back on the item and leaves edit
    /// mode on, so the teacher's buffer survives for another attempt. ExtractedText is reassigned
    /// from the item after a successful save so its setter re-raises the content group.
    /// </summary>
    public void SaveSavedArticleText()
    {
        if (_item is null || !CanSaveSavedArticleText)
        {
            return;
        }

        var originalText = _item.ExtractedText;
        var originalMetadata = _item.MetadataJson;
        try
        {
            _item.ExtractedText = EditableSavedArticleText;
            _item.MetadataJson = WebPageMetadata.MarkTeacherEdited(_item.MetadataJson, DateTime.UtcNow, "ContextDetails");
            _item.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(_item);
            ExtractedText = _item.ExtractedText;
            IsEditingSavedArticleText = false;
            StatusText = "Saved Wikipedia text updated.";
        }
        catch
        {
            _item.ExtractedText = originalText;
            _item.MetadataJson = originalMetadata;
            StatusText = "Saved Wikipedia text could not be updated.";
        }
    }

    /// <summary>
    /// While editing, the buffer is copied, so unsaved edits reach the clipboard. With an item, the
    /// text is wrapped by the document formatter together with the title, the audio flag, the
    /// stored review status, and a flag that is true only for "EditedAccepted". Blank text is
    /// reported by CopyText and not copied.
    /// </summary>
    public void CopyTranscript()
    {
        var text = IsEditingTranscript ? EditableTranscriptText : TranscriptText;
        if (_item is not null)
        {
            text = _transcriptDocumentFormatter.Format(
                new TranscriptDocumentSource(
                    Title,
                    text,
                    IsAudioSource,
                    ContextTranscriptReviewMetadata.GetReviewStatus(_item.MetadataJson, _item.TranscriptText),
                    string.Equals(ContextTranscriptReviewMetadata.GetReviewStatus(_item.MetadataJson, _item.TranscriptText), "EditedAccepted", StringComparison.OrdinalIgnoreCase)),
                "Teacher");
        }

        CopyText(text, "Transcript copied to clipboard.");
    }

    /// <summary>
    /// The representation path comes first and skips the single-transcript requirements (candidate
    /// type, non-blank text). Its buffer starts from the selected version's content rather than
    /// TranscriptText, and SaveTranscript later sends that buffer to the repository's EditedAccept.
    /// </summary>
    public void EditTranscript()
    {
        if (HasRepresentationReview && SelectedRepresentation?.CanEdit == true)
        {
            EditableTranscriptText = SelectedRepresentation.Content;
            IsEditingTranscript = true;
            StatusText = "Editing a new teacher version. The selected source version will be preserved.";
            return;
        }

        if (!CanEditTranscript)
        {
            StatusText = "Transcript editing is available only for teacher-context media transcripts.";
            return;
        }

        EditableTranscriptText = TranscriptText;
        IsEditingTranscript = true;
        StatusText = "Editing transcript.";
    }

    /// <summary>
    /// In representation mode, the repository returns the accepted version and the reload selects
    /// its id, so the selection stays on it. In the single-transcript mode, the displayed
    /// TranscriptText is accepted unedited; this can be a CombineSegments preview rather than the
    /// stored transcript.
    /// </summary>
    public void AcceptTranscript()
    {
        if (HasRepresentationReview && SelectedRepresentation is not null)
        {
            if (!SelectedRepresentation.CanAccept || _item is null)
            {
                StatusText = "This representation cannot be accepted in its current state.";
                return;
            }

            var accepted = _representationRepository.Accept(_item.Id, SelectedRepresentation.RepresentationId, DateTimeOffset.UtcNow);
            RefreshRepresentations(accepted.RepresentationId);
            StatusText = "Selected representation accepted and preferred. Other versions were preserved.";
            return;
        }

        if (_item is null || !CanAcceptTranscript)
        {
            StatusText = "There is no unreviewed transcript to accept.";
            return;
        }

        ApplyTeacherReviewedTranscript(
            TranscriptText,
            false,
            "ReviewedPlainText",
            "Teacher-accepted transcript saved.");
    }

    /// <summary>
    /// In representation mode, the reload passes no id, so the selection falls back to the
    /// preferred, needs-review, or first version. In the single-transcript mode, the transition
    /// service decides; on failure only its message is shown and nothing is saved.
    /// </summary>
    public void RejectTranscript()
    {
        if (HasRepresentationReview && SelectedRepresentation is not null)
        {
            if (!SelectedRepresentation.CanReject || _item is null)
            {
                StatusText = "This representation cannot be rejected in its current state.";
                return;
            }

            _representationRepository.Reject(_item.Id, SelectedRepresentation.RepresentationId, DateTimeOffset.UtcNow);
            RefreshRepresentations();
            StatusText = "Selected representation rejected. The preferred version was preserved.";
            return;
        }

        if (_item is null || !CanRejectTranscript)
        {
            StatusText = "There is no transcript to reject.";
            return;
        }

        var result = ContextTranscriptTransitionService.Reject(_item, DateTimeOffset.UtcNow);
        if (!result.Success)
        {
            StatusText = result.Message;
            return;
        }

        // On success, a rejection marker is appended to the processing message before saving. The
        // status, readiness, metadata and warning texts are then rebuilt from the changed item,
        // with the hidden transcript header passed as empty.
        _item.ProcessingMessage = AppendMetadataFlag(_item.ProcessingMessage, $"TranscriptReviewStatus=Rejected; TranscriptRejectedAt={_item.UpdatedAt:O}");
        _contextManagerService.PersistUpdatedItemWithData(_item);
        ReviewStatusText = ResolveReviewStatusText(_item);
        PromptReadinessText = ResolvePromptReadiness(_item);
        ProcessingStatusText = $"{_item.ProcessingBadgeText} / {_item.ContentStatusText} / {_item.UseStatusText}";
        MetadataText = BuildMetadataText(_item, string.Empty);
        Warnings.Clear();
        foreach (var warning in BuildWarnings(_item))
        {
            Warnings.Add(warning);
        }

        StatusText = "Transcript rejected. It will not be used as prompt-ready input.";
        RaisePropertyChanged(nameof(WarningsVisibility));
        RaisePropertyChanged(nameof(TranscriptHeading));
        RaiseContentPropertiesChanged();
        RaiseTranscriptEditPropertiesChanged();
    }

    /// <summary>
    /// Restores the buffer to the displayed transcript before leaving edit mode, so
    /// CanSaveTranscript and HasUnsavedTranscriptChanges both become false.
    /// </summary>
    public void CancelTranscriptEdit()
    {
        EditableTranscriptText = TranscriptText;
        IsEditingTranscript = false;
        StatusText = "Transcript edits discarded.";
    }

    /// <summary>
    /// Requires edit mode. In representation mode, edit mode is switched off before the reload so
    /// the re-raised representation properties see it as off. Otherwise the buffer goes through the
    /// same accept path as AcceptTranscript, with edited set to true.
    /// </summary>
    public void SaveTranscript()
    {
        if (_item is null || !IsEditingTranscript)
        {
            return;
        }

        if (HasRepresentationReview && SelectedRepresentation is not null)
        {
            var saved = _representationRepository.EditedAccept(_item.Id, SelectedRepresentation.RepresentationId, EditableTranscriptText, DateTimeOffset.UtcNow);
            IsEditingTranscript = false;
            RefreshRepresentations(saved.RepresentationId);
            StatusText = "Teacher version accepted and preferred. The source version was preserved.";
            return;
        }

        ApplyTeacherReviewedTranscript(
            EditableTranscriptText,
            true,
            "ReviewedPlainText",
            "Teacher-reviewed transcript saved.");
    }

    public void ToggleMetadata()
    {
        ShowMetadata = !ShowMetadata;
        StatusText = ShowMetadata ? "Metadata shown." : "Metadata hidden.";
    }

    public void ShowTechnicalDetails()
    {
        ShowMetadata = true;
        StatusText = "Technical details shown.";
    }

    /// <summary>
    /// Only shows a preview and saves nothing. The transcript and the buffer both receive the
    /// combined text, so CanSaveTranscript stays false; the result persists only through Edit then
    /// Save, or through Accept, which takes the displayed text. The edit group is raised here
    /// because the TranscriptText setter raises only the content group.
    /// </summary>
    public void CombineSegments()
    {
        if (!CanCombineSegments)
        {
            StatusText = "There are no transcript segments to combine.";
            return;
        }

        var combined = AudioTranscriptTextCleaner.CombineSegmentsToPlainText(TranscriptText);
        if (string.IsNullOrWhiteSpace(combined))
        {
            StatusText = "There is no transcript text to combine.";
            return;
        }

        TranscriptText = combined;
        EditableTranscriptText = combined;
        StatusText = "Combined transcript preview shown. Use Edit transcript and Save transcript to persist changes.";
        RaiseTranscriptEditPropertiesChanged();
    }

    /// <summary>
    /// Uses shell execute so the operating system's default handler opens the file. On the three
    /// listed exception types it tries to open the containing folder instead; other exception types
    /// reach the caller. Opening the folder only updates StatusText, while a complete failure
    /// reports both locally and through the app status service.
    /// </summary>
    public void OpenOriginal()
    {
        if (string.IsNullOrWhiteSpace(_item?.FilePath))
        {
            StatusText = "No original file path is available.";
            return;
        }

        try
        {
            var startInfo = new ProcessStartInfo(_item.FilePath)
            {
                UseShellExecute = true
            };

            Process.Start(startInfo);
            StatusText = "Original file opened.";
            _appStatusMessageService.ShowInfo("Original file opened.", sourceArea: "Context Details");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            try
            {
                var directory = Path.GetDirectoryName(_item.FilePath);
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                {
                    Process.Start(new ProcessStartInfo(directory)
                    {
                        UseShellExecute = true
                    });
                    StatusText = "Original folder opened.";
                    return;
                }
            }
            catch (Exception folderEx) when (folderEx is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
            {
            }

            StatusText = "Original file could not be opened. Check the file location and permissions.";
            _appStatusMessageService.ShowError("Original file could not be opened.", sourceArea: "Context Details");
        }
    }

    /// <summary>
    /// Only reports completion. It does not reload the item, its texts or its representations.
    /// </summary>
    public void MarkReprocessCompleted()
    {
        StatusText = "Reprocessing complete. Review recommended.";
        _appStatusMessageService.ShowWarning(
            "Reprocessing complete. Review recommended.",
            operationKey: "context-reprocess",
            sourceArea: "Context Details");
    }

    /// <summary>
    /// A blank input is rejected before the clipboard service is called. The service returns
    /// success as a bool; when it fails without an error message, a generic sentence is shown.
    /// </summary>
    private void CopyText(string text, string successMessage)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusText = "There is no text to copy.";
            return;
        }

        StatusText = _clipboardExportService.CopyText(
            text,
            out var errorMessage)
            ? successMessage
            : errorMessage ?? "Could not copy text to clipboard.";
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Extracted text beats any transcript
    /// state, so an item with both extracted text and a rejected transcript still reads "Yes". A
    /// transcript reads "No" only when it is rejected, or when it is AI-generated or flagged for
    /// review and not prompt-ready. Without either text, the vision, OCR and metadata-only flags
    /// are checked before the processing state.
    /// </summary>
    private static string ResolvePromptReadiness(ContextItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.ExtractedText))
        {
            return "Prompt-readable: Yes - deterministic extracted text is available.";
        }

        if (!string.IsNullOrWhiteSpace(item.TranscriptText))
        {
            if (ContextTranscriptReviewMetadata.IsRejected(item.MetadataJson))
            {
                return "Prompt-readable: No - this transcript was rejected.";
            }

            if (!ContextTranscriptReviewMetadata.IsPromptReady(item.MetadataJson, item.TranscriptText) &&
                (item.RequiresTeacherReview || item.IsAiGeneratedTranscript))
            {
                return "Prompt-readable: No - this AI-generated transcript must be reviewed and accepted first.";
            }

            return ContextManagerViewModel.IsTeacherContextAudioCandidate(item)
                ? "Prompt-readable: Yes - reviewed audio transcript is available."
                : item.RequiresTeacherReview || item.IsAiGeneratedTranscript
                    ? "Prompt-readable: Yes - reviewed transcript is available."
                    : "Prompt-readable: Yes - transcript text is available.";
        }

        if (item.RequiresVisionProvider)
        {
            return "Prompt-readable: No - this image has not been processed yet. Right-click the image and choose Process.";
        }

        if (item.RequiresOcr)
        {
            return "Prompt-readable: No - this file has not been processed yet.";
        }

        if (item.IsMetadataOnly)
        {
            return "Prompt-readable: No - only metadata is available.";
        }

        return item.ProcessingState != ContextProcessingState.Succeeded
            ? "Prompt-readable: No - this item has not been processed yet."
            : "Prompt-readable: No - no extracted text or transcript was stored.";
    }

    /// <summary>
    /// A blank status means there is no transcript. Known status codes map to friendly wording, and
    /// any other code is shown as it is; for example "Pending" becomes "Review status: Pending."
    /// followed by the caution sentence.
    /// </summary>
    private static string ResolveReviewStatusText(ContextItem item)
    {
        var status = ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText);
        if (string.IsNullOrWhiteSpace(status))
        {
            return "Review status: No transcript.";
        }

        var display = status switch
        {
            "GeneratedNeedsReview" => "Generated - needs review",
            "Accepted" => "Accepted",
            "EditedAccepted" => "Edited and accepted",
            "Rejected" => "Rejected",
            "ReprocessRequested" => "Reprocess requested",
            _ => status
        };

        return $"Review status: {display}. AI-generated image/audio text should be checked before classroom use.";
    }

    /// <summary>
    /// True only for deterministic extraction: not flagged for review, not an image-crop or audio
    /// candidate, no transcript at all, and non-blank extracted text. A text PDF with extracted
    /// text and no transcript gives true. Once that item has a transcript it gives false, and the
    /// transcript takes over the display.
    /// </summary>
    public static bool HasExtractedDocumentText(ContextItem? item) =>
        item is not null &&
        !item.RequiresTeacherReview &&
        !ContextManagerViewModel.IsTeacherContextImageCropCandidate(item) &&
        !ContextManagerViewModel.IsTeacherContextAudioCandidate(item) &&
        string.IsNullOrWhiteSpace(item.TranscriptText) &&
        !string.IsNullOrWhiteSpace(item.ExtractedText);

    /// <summary>
    /// The item! dereference depends on HasExtractedDocumentText returning false for a null item. A
    /// null item therefore gives an empty string through the transcript branch.
    /// </summary>
    public static string ResolveDisplaySourceText(ContextItem? item)
    {
        return HasExtractedDocumentText(item) ? item!.ExtractedText ?? string.Empty : item?.TranscriptText ?? string.Empty;
    }

    /// <summary>
    /// The `_ when` arm catches every other status, including GeneratedNeedsReview and
    /// ReprocessRequested, whenever transcript text exists. Only an item with no transcript reaches
    /// the final "Process the source" prompt.
    /// </summary>
    private static string ResolveCompactReviewInstruction(ContextItem? item)
    {
        if (item is null)
        {
            return string.Empty;
        }

        if (HasExtractedDocumentText(item))
        {
            return "Extracted document text is available to the teaching context.";
        }

        return ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText) switch
        {
            "Accepted" or "EditedAccepted" => "Transcript reviewed and ready for classroom workflows.",
            "Rejected" => "Transcript rejected. Reprocess or edit to use it again.",
            _ when !string.IsNullOrWhiteSpace(item.TranscriptText) => "AI-generated transcript. Please review before classroom use.",
            _ => "Process the source to create a transcript for review."
        };
    }

    /// <summary>
    /// A running process is checked first, so an item being reprocessed shows "Processing" even
    /// though it already has a reviewed transcript. Extracted-document items show their processing
    /// badge instead of a review state.
    /// </summary>
    private static string ResolveReviewStatusTagText(ContextItem? item)
    {
        if (item is null)
        {
            return "No transcript";
        }

        if (item.ProcessingState == ContextProcessingState.Running)
        {
            return "Processing";
        }

        if (HasExtractedDocumentText(item))
        {
            return item.ProcessingBadgeText;
        }

        return ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText) switch
        {
            "Accepted" => "Reviewed",
            "EditedAccepted" => "Edited",
            "Rejected" => "Rejected",
            "ReprocessRequested" => "Processing",
            "GeneratedNeedsReview" => "Ready for review",
            _ => "No transcript"
        };
    }

    /// <summary>
    /// Creates new brushes on every call. Both tag brush properties call this, so the status is
    /// resolved twice on each refresh. Blank or unknown statuses, including a null item, use the
    /// final default pair.
    /// </summary>
    private static (Brush Background, Brush Foreground) ResolveReviewStatusTagBrush(ContextItem? item)
    {
        var status = item is null
            ? string.Empty
            : ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText);
        var pair = status switch
        {
            "Accepted" => ("#DCFCE7", "#166534"),
            "EditedAccepted" => ("#DBEAFE", "#1D4ED8"),
            "Rejected" => ("#FEE2E2", "#991B1B"),
            "ReprocessRequested" => ("#E0F2FE", "#075985"),
            "GeneratedNeedsReview" => ("#FEF3C7", "#92400E"),
            _ => ("#F3F4F6", "#374151")
        };

        return (Brush(pair.Item1), Brush(pair.Item2));
    }

    /// <summary>
    /// Only image-crop candidates whose file exists on disk get a preview. A file path becomes a
    /// file Uri for BitmapImage. The listed exception types give null, which shows the placeholder
    /// text instead.
    /// </summary>
    private static ImageSource? BuildSourcePreviewImage(ContextItem item)
    {
        if (!ContextManagerViewModel.IsTeacherContextImageCropCandidate(item) ||
            string.IsNullOrWhiteSpace(item.FilePath) ||
            !File.Exists(item.FilePath))
        {
            return null;
        }

        try
        {
            return new BitmapImage(new Uri(item.FilePath));
        }
        catch (Exception ex) when (ex is UriFormatException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// This text is visible only while no image is loaded. For an image candidate whose file
    /// exists, the "could not be loaded" sentence is therefore seen only after loading failed. The
    /// PDF check lowercases the extension of the path, or of the display name when there is no
    /// path, so ".PDF" matches too.
    /// </summary>
    private static string ResolveSourcePreviewText(ContextItem item)
    {
        if (ContextManagerViewModel.IsTeacherContextImageCropCandidate(item))
        {
            return !string.IsNullOrWhiteSpace(item.FilePath) && File.Exists(item.FilePath)
                ? "Image preview could not be loaded."
                : "Image preview is unavailable because the original file could not be found.";
        }

        var extension = Path.GetExtension(item.FilePath ?? item.DisplayName).ToLowerInvariant();
        return extension == ".pdf"
            ? "Loading PDF preview..."
            : "Preview is not available for this source yet.";
    }

    /// <summary>
    /// Nulls among the joined fields become empty strings. An audio request id takes precedence.
    /// After that the key "request id" is tried, then "OcrDiagnosticRequestId". With neither id and
    /// no "OCR diagnostics:" marker, the result is empty and the diagnostic row is hidden. A marker
    /// without an id still produces the sentence, with a blank id.
    /// </summary>
    private static string ResolveOcrDiagnosticText(ContextItem item)
    {
        var text = string.Join(
            " ",
            item.ProcessingMessage,
            item.DescriptionLine1,
            item.DescriptionLine2,
            item.Summary);

        var audioRequestId = ExtractMetadataValue(text, "AudioDiagnosticRequestId");
        if (!string.IsNullOrWhiteSpace(audioRequestId))
        {
            return $"Last audio diagnostic request id: {audioRequestId}. Audio diagnostics are metadata-only; raw audio, base64 audio, and transcripts are not logged by default.";
        }

        var requestId = ExtractMetadataValue(text, "request id");
        if (string.IsNullOrWhiteSpace(requestId))
        {
            requestId = ExtractMetadataValue(text, "OcrDiagnosticRequestId");
        }

        if (string.IsNullOrWhiteSpace(requestId) &&
            !text.Contains("OCR diagnostics:", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var path = ExtractMetadataValue(text, "path");
        if (!string.IsNullOrWhiteSpace(path))
        {
            return $"Last OCR diagnostic request id: {requestId}. Log: {path}";
        }

        return $"Last OCR diagnostic request id: {requestId}. Log: ai-ocr-diagnostics.log in Settings > Open logs folder.";
    }

    /// <summary>
    /// Finds the first case-insensitive occurrence of the key, which can sit inside a longer word.
    /// It skips spaces, colons and equals signs, then reads up to whitespace, ';' or '.'. For
    /// example, "request id: ab12; path=x" with key "request id" gives "ab12". A value stops at its
    /// first dot, so "a.log" gives "a".
    /// </summary>
    private static string ExtractMetadataValue(string text, string key)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var index = text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return string.Empty;
        }

        index += key.Length;
        while (index < text.Length && (char.IsWhiteSpace(text[index]) || text[index] is ':' or '='))
        {
            index++;
        }

        var end = index;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != ';' && text[end] != '.')
        {
            end++;
        }

        return end > index
            ? text[index..end].Trim()
            : string.Empty;
    }

    /// <summary>
    /// The prompt reason is chosen in order: teacher-reviewed transcript, any transcript, extracted
    /// text, otherwise "None". Student work is always blocked by "Safety", even when a reason
    /// exists. Other items are blocked by "None" when a reason exists,
    /// "ProcessingFailedWithoutText" after a failure, and otherwise "NoText". For example, student
    /// work with a reviewed transcript reads TeacherReviewedTranscript and Safety.
    /// </summary>
    private static string BuildMetadataText(
        ContextItem item,
        string hiddenTranscriptMetadata)
    {
        var cropTranscriptCount = CountCropTranscriptSections(item.TranscriptText);
        var hasTranscriptText = !string.IsNullOrWhiteSpace(item.TranscriptText);
        var hasTeacherReviewedTranscript = ContextTranscriptReviewMetadata.IsTeacherReviewed(item.MetadataJson, item.TranscriptText);
        var promptReadableBecause = hasTeacherReviewedTranscript
            ? "TeacherReviewedTranscript"
            : hasTranscriptText
                ? "AiTranscriptRequiresReview"
                : !string.IsNullOrWhiteSpace(item.ExtractedText)
                    ? "DeterministicExtractedText"
                    : "None";
        var blockedBy = item.SourceKind == ContextSourceKind.StudentWork
            ? "Safety"
            : promptReadableBecause != "None"
                ? "None"
                : item.ProcessingState == ContextProcessingState.Failed
                    ? "ProcessingFailedWithoutText"
                    : item.IsMetadataOnly
                        ? "NoText"
                        : "NoText";

        // Each fact goes on its own line using the platform newline. FirstNonEmpty always ends
        // with "(none)" here, so no value line is left blank. Summary falls back to
        // ExtractedPreview before "(none)".
        return string.Join(
            Environment.NewLine,
            $"Item ID: {item.Id}",
            $"Scope ID: {item.ScopeId ?? "(none)"}",
            $"Rubric key: {item.RubricKey}",
            $"Token estimate: {item.TokenEstimate}",
            $"Created: {FormatDate(item.CreatedAt)}",
            $"Updated: {FormatDate(item.UpdatedAt)}",
            $"Processed: {FormatDate(item.ProcessedAt)}",
            $"ReviewStatus: {ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText)}",
            $"PromptReadyTranscript: {ContextTranscriptReviewMetadata.IsPromptReady(item.MetadataJson, item.TranscriptText)}",
            $"TranscriptTextAvailable: {hasTranscriptText}",
            $"TeacherReviewedTranscriptAvailable: {hasTeacherReviewedTranscript}",
            $"PromptReadableBecause: {promptReadableBecause}",
            $"PromptReadinessBlockedBy: {blockedBy}",
            $"OcrWarningsBlocking: {!item.HasUsablePromptText && IsBlockingOcrWarning(string.Join(" ", item.ProcessingMessage, item.DescriptionLine1, item.DescriptionLine2, item.Summary, item.ExtractedPreview))}",
            $"StaleProcessingFailureWarningSuppressed: {item.HasUsablePromptText && ContainsStaleProcessingFailureWarning(item)}",
            $"TranscriptEditedByTeacher: {string.Equals(ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText), "EditedAccepted", StringComparison.OrdinalIgnoreCase)}",
            $"TeacherReviewedTranscriptIncluded: {hasTeacherReviewedTranscript}",
            $"ImageCropTranscriptCount: {cropTranscriptCount}",
            $"ImageCropTranscriptsIncluded: {cropTranscriptCount > 0}",
            $"AudioTranscriptAvailable: {ContextManagerViewModel.IsTeacherContextAudioCandidate(item) && hasTranscriptText}",
            $"AudioTranscriptTeacherSideOnly: {ContextManagerViewModel.IsTeacherContextAudioCandidate(item)}",
            $"AudioStudentEvaluationBoundary: {(ContextManagerViewModel.IsTeacherContextAudioCandidate(item) ? "Student audio belongs to Evaluation later" : "(not audio)")}",
            $"HiddenTranscriptMetadata: {FirstNonEmpty(hiddenTranscriptMetadata, "(none)")}",
            $"ProcessingMessage: {FirstNonEmpty(item.ProcessingMessage, "(none)")}",
            $"RawMetadataJson: {FirstNonEmpty(item.MetadataJson, "(none)")}",
            $"Summary: {FirstNonEmpty(item.Summary, item.ExtractedPreview, "(none)")}");
    }

    /// <summary>
    /// The nullable overload treats only null as missing. Present values are converted to local
    /// time and formatted with the current culture's short date and short time pattern.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        if (value is null)
        {
            return "(not available)";
        }

        return value.Value.ToLocalTime().ToString("g");
    }

    /// <summary>
    /// The non-nullable overload treats DateTime's default value as "not available", so items that
    /// never had that date set do not show a meaningless timestamp.
    /// </summary>
    private static string FormatDate(DateTime value)
        => value == default(DateTime) ? "(not available)" : value.ToLocalTime().ToString("g");

    /// <summary>
    /// Scans the five descriptive fields joined by spaces. The blocking-model, vision and OCR
    /// warnings apply only when the item has no usable prompt text. The AI review warning is added
    /// only when none of those fired, the transcript is neither teacher-reviewed nor rejected, and
    /// the item is flagged for review or AI-generated.
    /// </summary>
    private static IReadOnlyList<string> BuildWarnings(ContextItem item)
    {
        var warnings = new List<string>();
        var combined = string.Join(
            " ",
            item.ProcessingMessage,
            item.DescriptionLine1,
            item.DescriptionLine2,
            item.Summary,
            item.ExtractedPreview);

        if (!item.HasUsablePromptText && IsBlockingOcrWarning(combined))
        {
            AddWarningIf(
                warnings,
                true,
                "Image could not be processed. Check Settings if this keeps happening.");
        }

        AddWarningIf(
            warnings,
            !item.HasUsablePromptText && item.RequiresVisionProvider,
            "Configure a vision-capable model and its matching mmproj projector in Settings > Image/Vision, then run Test image processing and retry Process.");
        AddWarningIf(
            warnings,
            !item.HasUsablePromptText && item.RequiresOcr,
            "This file has not been processed yet.");
        if (warnings.Count == 0 &&
            !ContextTranscriptReviewMetadata.IsTeacherReviewed(item.MetadataJson, item.TranscriptText) &&
            !ContextTranscriptReviewMetadata.IsRejected(item.MetadataJson) &&
            (item.RequiresTeacherReview || item.IsAiGeneratedTranscript))
        {
            AddFreeformWarning(
                warnings,
                ResolveCompressedTranscriptWarning(combined));
        }

        return warnings;
    }

    /// <summary>
    /// The first keyword group wins. "crop looked uncertain" gives the incomplete/uncertain
    /// message, because "uncertain" is tested first, even though "crop" belongs to the second
    /// group. The matching is substring-based, so "cropped" also matches "crop".
    /// </summary>
    private static string ResolveCompressedTranscriptWarning(string combined)
    {
        if (combined.Contains("incomplete", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("uncertain", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("guessed", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("truncated", StringComparison.OrdinalIgnoreCase))
        {
            return "AI transcription may be incomplete or uncertain. Review the text or try Reprocess.";
        }

        if (combined.Contains("quality", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("crop", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("low-resolution", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("hard to read", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("not read reliably", StringComparison.OrdinalIgnoreCase))
        {
            return "Some text may not have been read reliably. Try a clearer image, a smaller crop, or Reprocess.";
        }

        return "AI transcription: review recommended.";
    }

    /// <summary>
    /// Case-insensitive substring tests on the combined descriptive text. A match affects warnings
    /// and metadata only when the item has no usable prompt text.
    /// </summary>
    private static bool IsBlockingOcrWarning(string combined)
    {
        return combined.Contains("projector", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("mmproj", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("ControlledLlamaCppVisionServerCrash", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("local vision model crashed", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("server crash", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used only for a metadata line that is true when such a failure phrase remains in the text
    /// but the item nevertheless has usable prompt text.
    /// </summary>
    private static bool ContainsStaleProcessingFailureWarning(ContextItem item)
    {
        var combined = string.Join(
            " ",
            item.ProcessingMessage,
            item.DescriptionLine1,
            item.DescriptionLine2,
            item.Summary,
            item.ExtractedPreview);
        return combined.Contains("Image could not be processed", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("Processing failed", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveReviewWarning(ContextItem item)
    {
        var combined = string.Join(
            " ",
            item.DescriptionLine1,
            item.ProcessingMessage);

        if (combined.Contains("AI description", StringComparison.OrdinalIgnoreCase))
        {
            return "This description was generated by image understanding and should be reviewed before classroom use.";
        }

        if (combined.Contains("AI processed", StringComparison.OrdinalIgnoreCase))
        {
            return "This image was processed by AI and should be reviewed before classroom use.";
        }

        return "This transcript was generated by AI and should be reviewed before classroom use.";
    }

    private static void AddWarningIf(List<string> warnings, bool condition, string warning)
    {
        if (condition)
        {
            AddFreeformWarning(warnings, warning);
        }
    }

    /// <summary>
    /// Blank warnings are dropped, and the rest are trimmed and added once. A second copy that
    /// differs only in case or surrounding whitespace is ignored.
    /// </summary>
    private static void AddFreeformWarning(List<string> warnings, string warning)
    {
        if (string.IsNullOrWhiteSpace(warning))
        {
            return;
        }

        var trimmed = warning.Trim();
        if (!warnings.Any(existing => string.Equals(existing, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            warnings.Add(trimmed);
        }
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed. If every value is blank, it returns an empty
    /// string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads the held item's stored transcript and metadata, not the displayed TranscriptText. A
    /// CombineSegments preview or a selected representation therefore does not change this answer.
    /// </summary>
    private bool IsTeacherReviewedTranscript()
    {
        return ContextTranscriptReviewMetadata.IsTeacherReviewed(_item?.MetadataJson, _item?.TranscriptText);
    }

    /// <summary>
    /// Shared accept path for plain accepts and saved edits. It normalises the text, saves the item
    /// through the transition service, and then refreshes every derived text. The item is saved
    /// only after a successful transition.
    /// </summary>
    private void ApplyTeacherReviewedTranscript(
        string reviewedText,
        bool edited,
        string displayMode,
        string statusText)
    {
        if (_item is null)
        {
            return;
        }

        // Segment markers are collapsed into plain text when possible. If collapsing gives
        // nothing, the normalised text is used with the legacy header removed and trimmed.
        var textToSave = ContextTranscriptReviewMetadata.NormalizeTranscriptForPrompt(reviewedText);
        var combinedSegments = AudioTranscriptTextCleaner.CombineSegmentsToPlainText(textToSave);
        var promptText = string.IsNullOrWhiteSpace(combinedSegments)
            ? ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(textToSave).Trim()
            : combinedSegments;
        // On failure only the transition's message is shown. The item is not saved, and edit mode
        // and the buffer stay as they were.
        var transition = ContextTranscriptTransitionService.Accept(_item, promptText, DateTimeOffset.UtcNow, edited, displayMode);
        if (!transition.Success)
        {
            StatusText = transition.Message;
            return;
        }

        // The derived fields are read from _item.TranscriptText after the transition, so the
        // stored form drives the preview and the token count. The preview keeps 500 characters.
        // The estimate is length divided by four with a minimum of one: 1,000 characters give 250,
        // and 3 or none give 1.
        _item.ExtractedPreview = CreatePreview(_item.TranscriptText, 500);
        _item.Summary = _item.ExtractedPreview;
        _item.TokenEstimate = Math.Max(1, (_item.TranscriptText?.Length ?? 0) / 4);
        _item.ProcessingMessage = AppendMetadataFlag(
            _item.ProcessingMessage,
            $"TeacherReviewed=true; TranscriptEditedByTeacher={edited}; TranscriptAcceptedAt={_item.UpdatedAt:O}");
        _contextManagerService.PersistUpdatedItemWithData(_item);

        TranscriptText = _item.TranscriptText ?? string.Empty;
        EditableTranscriptText = _item.TranscriptText ?? string.Empty;
        IsEditingTranscript = false;
        MetadataText = BuildMetadataText(
            _item,
            string.Empty);
        ReviewStatusText = ResolveReviewStatusText(_item);
        PromptReadinessText = ResolvePromptReadiness(_item);
        ProcessingStatusText = $"{_item.ProcessingBadgeText} / {_item.ContentStatusText} / {_item.UseStatusText}";
        StatusText = statusText;
        Warnings.Clear();
        foreach (var warning in BuildWarnings(_item))
        {
            Warnings.Add(warning);
        }

        RaisePropertyChanged(nameof(WarningsVisibility));
        RaisePropertyChanged(nameof(TranscriptHeading));
        RaiseContentPropertiesChanged();
        RaiseTranscriptEditPropertiesChanged();
    }

    /// <summary>
    /// A blank existing value gives just the flag. Otherwise the flag is appended after a space,
    /// for example "Done" becomes "Done TeacherReviewed=true; ...". If the existing text already
    /// contains "TranscriptEditedByTeacher=true", it is returned unchanged and nothing is appended.
    /// </summary>
    private static string AppendMetadataFlag(string? existing, string flag)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return flag;
        }

        return existing.Contains("TranscriptEditedByTeacher=true", StringComparison.OrdinalIgnoreCase)
            ? existing
            : existing.Trim() + " " + flag;
    }

    /// <summary>
    /// Counts case-insensitive occurrences of the selected-area marker. After each match the search
    /// moves past the marker, so the same match is never counted twice; text with two marked areas
    /// gives 2.
    /// </summary>
    private static int CountCropTranscriptSections(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        var count = 0;
        var index = 0;
        while ((index = text.IndexOf("--- Selected area", index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            index += "--- Selected area".Length;
        }

        return count;
    }

    /// <summary>
    /// Blank content gives null rather than an empty string. Longer content is cut to maxLength and
    /// gets an ellipsis: 600 characters with a limit of 500 give 503 characters.
    /// </summary>
    private static string? CreatePreview(string? content, int maxLength)
    {
        var normalized = content?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            return null;
        }

        return normalized.Length <= maxLength
            ? normalized
            : normalized[..maxLength] + "...";
    }

    /// <summary>
    /// These properties depend on whether ExtractedText or TranscriptText is blank, so both setters
    /// raise this group.
    /// </summary>
    private void RaiseContentPropertiesChanged()
    {
        RaisePropertyChanged(nameof(CanCopyExtractedText));
        RaisePropertyChanged(nameof(CanCopyTranscript));
        RaisePropertyChanged(nameof(CanCombineSegments));
        RaisePropertyChanged(nameof(ExtractedTextVisibility));
        RaisePropertyChanged(nameof(TranscriptVisibility));
        RaisePropertyChanged(nameof(TranscriptPanelVisibility));
        RaisePropertyChanged(nameof(CombineSegmentsButtonVisibility));
        RaisePropertyChanged(nameof(EmptyTextVisibility));
        RaisePropertyChanged(nameof(ReviewFooterVisibility));
        RaisePropertyChanged(nameof(InitialProcessButtonVisibility));
    }

    /// <summary>
    /// Hides the transcript panel only for PDFs that show extracted text with no displayed
    /// transcript, have no unresolved vision pages, do not need OCR, and whose status text has none
    /// of the image-only, scanned-page or OCR-required phrases. The check uses the displayed
    /// TranscriptText, so a selected representation keeps the panel visible.
    /// </summary>
    private bool IsDeterministicPdfWithoutTranscript()
    {
        if (_item is null ||
            !string.IsNullOrWhiteSpace(TranscriptText) ||
            string.IsNullOrWhiteSpace(ExtractedText) ||
            !string.Equals(Path.GetExtension(_item.FilePath), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (ContextPdfIntakeMetadata.HasUnresolvedVisionPages(_item.MetadataJson) || _item.RequiresOcr)
        {
            return false;
        }

        var status = string.Join(
            " ",
            _item.ProcessingMessage,
            _item.DescriptionLine1,
            _item.DescriptionLine2,
            _item.Summary);

        return !status.Contains("image-only", StringComparison.OrdinalIgnoreCase) &&
               !status.Contains("scanned-page", StringComparison.OrdinalIgnoreCase) &&
               !status.Contains("OCR required", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These properties depend on edit mode, the buffer, or the displayed transcript. They are
    /// raised together whenever any of those changes.
    /// </summary>
    private void RaiseTranscriptEditPropertiesChanged()
    {
        RaisePropertyChanged(nameof(CanEditTranscript));
        RaisePropertyChanged(nameof(CanAcceptTranscript));
        RaisePropertyChanged(nameof(CanRejectTranscript));
        RaisePropertyChanged(nameof(CanSaveTranscript));
        RaisePropertyChanged(nameof(CanCancelTranscriptEdit));
        RaisePropertyChanged(nameof(HasUnsavedTranscriptChanges));
        RaisePropertyChanged(nameof(IsTranscriptReadOnly));
        RaisePropertyChanged(nameof(EditTranscriptButtonVisibility));
        RaisePropertyChanged(nameof(AcceptTranscriptButtonVisibility));
        RaisePropertyChanged(nameof(BackToProcessButtonVisibility));
        RaisePropertyChanged(nameof(RejectTranscriptButtonVisibility));
        RaisePropertyChanged(nameof(SaveTranscriptButtonVisibility));
        RaisePropertyChanged(nameof(NormalReviewActionsVisibility));
        RaisePropertyChanged(nameof(EditingReviewActionsVisibility));
        RaisePropertyChanged(nameof(ReviewFooterVisibility));
        RaisePropertyChanged(nameof(InitialProcessButtonVisibility));
        RaisePropertyChanged(nameof(CombineSegmentsButtonVisibility));
    }

    /// <summary>
    /// HasUnsavedTranscriptChanges is included because it also reports pending article edits.
    /// </summary>
    private void RaiseSavedArticleEditPropertiesChanged()
    {
        RaisePropertyChanged(nameof(SavedArticleText));
        RaisePropertyChanged(nameof(CanEditSavedArticleText));
        RaisePropertyChanged(nameof(CanSaveSavedArticleText));
        RaisePropertyChanged(nameof(HasUnsavedSavedArticleTextChanges));
        RaisePropertyChanged(nameof(HasUnsavedTranscriptChanges));
        RaisePropertyChanged(nameof(EditSavedArticleTextVisibility));
        RaisePropertyChanged(nameof(SavedArticleEditActionsVisibility));
    }

    /// <summary>
    /// Converts to the local time zone and prints the full month name, day, year and 24-hour time.
    /// Month names come from the current culture.
    /// </summary>
    private static string FormatRetrievedAt(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.Local).ToString("MMMM d, yyyy 'at' HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Leading '#' characters are removed, and then three two-digit hex pairs are read as red,
    /// green and blue with full opacity. For example, "#102030" gives red 16, green 32, blue 48.
    /// Fewer than six digits makes the range slicing throw, and non-hex characters make
    /// Convert.ToByte throw.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush Brush(string hex)
    {
        var value = hex.TrimStart('#');
        return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, System.Convert.ToByte(value[..2], 16), System.Convert.ToByte(value[2..4], 16), System.Convert.ToByte(value[4..6], 16)));
    }
}
