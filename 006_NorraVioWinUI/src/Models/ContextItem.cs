/*
 * Holds one context entry (a local file, note, material, worksheet or piece of student work) as a
 * bindable view model. It stores raw fields and works out display strings, brushes, visibilities
 * and status flags from them again on every read. Setters go through SetProperty, which raises
 * PropertyChanged for the changed property. Most setters then call
 * RaisePresentationPropertiesChanged so bindings re-read the computed properties, none of which
 * caches a value. The status texts share a few predicates (usable prompt text, metadata-only, OCR
 * or vision needed, transcript review state) that read the text fields and MetadataJson through
 * helper services, and badges fall back to DescriptionLine1 or the file extension.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.Models;

/// <summary>
/// Computed properties have no backing fields, so they only reach the UI when a setter raises their
/// names. A derived property that is added must be wired into RaisePresentationPropertiesChanged or
/// into a setter that raises it by hand.
/// </summary>
public sealed class ContextItem : INotifyPropertyChanged
{
    private string _id = string.Empty;
    private string _displayName = string.Empty;
    private ContextScopeKind _scopeKind;
    private string _scopeId;
    private string _rubricKey = string.Empty;
    private ContextSourceKind _sourceKind;
    private ContextAvailabilityState _availabilityState;
    private ContextProcessingState _processingState;
    private ContextUseMode _useMode;
    private string? _filePath;
    private string? _mimeType;
    private string? _extractedText;
    private string? _transcriptText;
    private bool _isAiGeneratedTranscript;
    private bool _requiresTeacherReview;
    private string? _extractedPreview;
    private int _tokenEstimate;
    private string? _summary;
    private string? _metadataJson;
    private string? _processingMessage;
    private string _descriptionLine1;
    private string _descriptionLine2;
    private string _plannerDecisionBadgeText;
    private string _plannerReasonText;
    private bool _isSelected;
    private DateTime? _processedAt;
    private DateTime _createdAt;
    private DateTime _updatedAt;
    private bool _isPendingRemoval;
    /// <summary>
    /// This is a plain auto-property. Assigning it or changing the list raises no PropertyChanged,
    /// so a binding to it will not refresh by itself.
    /// </summary>
    public List<string> SelectedPreparedSegmentIds { get; set; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Id, DisplayName, ScopeId, RubricKey and the timestamps raise only their own notification.
    /// Changing them does not refresh any derived presentation property, even ones that fall back
    /// to DisplayName for the extension.
    /// </summary>
    public string Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }

    public ContextScopeKind ScopeKind
    {
        get => _scopeKind;
        set
        {
            // SetProperty returns false when the value is equal, so assigning the same scope skips
            // the bulk refresh of about forty derived properties.
            if (SetProperty(ref _scopeKind, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public string ScopeId
    {
        get => _scopeId;
        set => SetProperty(ref _scopeId, value);
    }

    public string RubricKey
    {
        get => _rubricKey;
        set => SetProperty(ref _rubricKey, value);
    }

    public ContextSourceKind SourceKind
    {
        get => _sourceKind;
        set
        {
            if (SetProperty(ref _sourceKind, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public ContextAvailabilityState AvailabilityState
    {
        get => _availabilityState;
        set
        {
            if (SetProperty(ref _availabilityState, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public ContextProcessingState ProcessingState
    {
        get => _processingState;
        set
        {
            if (SetProperty(ref _processingState, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Besides the bulk refresh, this setter raises UseModeLabel by hand because that name is not
    /// in RaisePresentationPropertiesChanged.
    /// </summary>
    public ContextUseMode UseMode
    {
        get => _useMode;
        set
        {
            if (SetProperty(ref _useMode, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseModeLabel)));
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// AutoRespect, ForceInclude and ForceExclude get short labels. Any other enum value falls back
    /// to its own name through ToString.
    /// </summary>
    public string UseModeLabel => UseMode switch
    {
        ContextUseMode.AutoRespect => "Auto",
        ContextUseMode.ForceInclude => "Forced",
        ContextUseMode.ForceExclude => "Excluded",
        _ => UseMode.ToString()
    };

    public string? FilePath
    {
        get => _filePath;
        set
        {
            if (SetProperty(ref _filePath, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public string? MimeType
    {
        get => _mimeType;
        set
        {
            if (SetProperty(ref _mimeType, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// ExtractedText drives most of the status paths. For items that are not student work, a
    /// non-blank value here makes the badges say text is available even while processing, failed or
    /// with images pending.
    /// </summary>
    public string? ExtractedText
    {
        get => _extractedText;
        set
        {
            if (SetProperty(ref _extractedText, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// A non-blank TranscriptText stops an item from counting as metadata-only or needing OCR or
    /// vision, and it is required before NeedsTranscriptReview can be true.
    /// </summary>
    public string? TranscriptText
    {
        get => _transcriptText;
        set
        {
            if (SetProperty(ref _transcriptText, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public bool IsAiGeneratedTranscript
    {
        get => _isAiGeneratedTranscript;
        set
        {
            if (SetProperty(ref _isAiGeneratedTranscript, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public bool RequiresTeacherReview
    {
        get => _requiresTeacherReview;
        set
        {
            if (SetProperty(ref _requiresTeacherReview, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public string? ExtractedPreview
    {
        get => _extractedPreview;
        set
        {
            if (SetProperty(ref _extractedPreview, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public int TokenEstimate
    {
        get => _tokenEstimate;
        set
        {
            if (SetProperty(ref _tokenEstimate, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public string? Summary
    {
        get => _summary;
        set
        {
            if (SetProperty(ref _summary, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// MetadataJson is parsed by several readers on every access: the Commons and Wikipedia source
    /// checks, the web page check, pending media and transcript review state.
    /// </summary>
    public string? MetadataJson
    {
        get => _metadataJson;
        set
        {
            if (SetProperty(ref _metadataJson, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public string? ProcessingMessage
    {
        get => _processingMessage;
        set
        {
            if (SetProperty(ref _processingMessage, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// DescriptionLine1 is parsed as data. Its prefix before a separator becomes the file type
    /// badge, and its words feed MaterialOwnerScopeLabel, IsMetadataOnly, RequiresOcr and
    /// RequiresVisionProvider.
    /// </summary>
    public string DescriptionLine1
    {
        get => _descriptionLine1;
        set
        {
            if (SetProperty(ref _descriptionLine1, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// In the shown code this line is read only by MaterialOwnerScopeLabel, joined after
    /// DescriptionLine1 to find the owning lesson, sequence or classroom.
    /// </summary>
    public string DescriptionLine2
    {
        get => _descriptionLine2;
        set
        {
            if (SetProperty(ref _descriptionLine2, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public DateTime? ProcessedAt
    {
        get => _processedAt;
        set => SetProperty(ref _processedAt, value);
    }

    public DateTime CreatedAt
    {
        get => _createdAt;
        set => SetProperty(ref _createdAt, value);
    }

    public DateTime UpdatedAt
    {
        get => _updatedAt;
        set => SetProperty(ref _updatedAt, value);
    }

    /// <summary>
    /// The early return keeps an unchanged assignment silent. This setter raises its six dependent
    /// names itself instead of calling the bulk refresh.
    /// </summary>
    public bool IsPendingRemoval
    {
        get => _isPendingRemoval;
        set
        {
            if (!SetProperty(ref _isPendingRemoval, value))
            {
                return;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PendingRemovalVisibility)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NormalRemovalVisibility)));
            // TileOpacity also depends on UseMode, ProcessingState and AvailabilityState, which
            // refresh it through the bulk method.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileOpacity)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PendingContentOpacity)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PendingRecoveryOpacity)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PendingRecoveryIsEnabled)));
        }
    }

    public Visibility PendingRemovalVisibility
        => IsPendingRemoval ? Visibility.Visible : Visibility.Collapsed;

    public Visibility NormalRemovalVisibility
        => IsPendingRemoval ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// This mirrors TileOpacity, so pending-removal content dims to 0.55 together with the tile.
    /// </summary>
    public double PendingContentOpacity => TileOpacity;

    /// <summary>
    /// This is fixed at full opacity, so the recovery control stays clearly visible while the rest
    /// of the tile is dimmed.
    /// </summary>
    public double PendingRecoveryOpacity => 1.0;

    /// <summary>
    /// Recovery can be triggered only while the item is pending removal, and it is disabled again
    /// as soon as the flag clears.
    /// </summary>
    public bool PendingRecoveryIsEnabled => IsPendingRemoval;

    /// <summary>
    /// This is an alias kept in step with FileTypeBadgeText, and both names are raised by the bulk
    /// refresh.
    /// </summary>
    public string FileTypeLabel => FileTypeBadgeText;

    /// <summary>
    /// Each of the five visual properties calls ContextItemVisualResolver.Resolve(this) on its own.
    /// The resolver therefore runs once per property read, not once per refresh.
    /// </summary>
    public string FileIconGlyph => Services.ContextItemVisualResolver.Resolve(this).Glyph;

    public string? MaterialArtworkPath => Services.ContextItemVisualResolver.Resolve(this).ArtworkPath;

    public Visibility MaterialArtworkVisibility
        => Services.ContextItemVisualResolver.Resolve(this).ShowArtwork
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility FileIconVisibility
        => Services.ContextItemVisualResolver.Resolve(this).ShowGlyph
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility NorraVioIconVisibility
        => Services.ContextItemVisualResolver.Resolve(this).ShowLogo
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The checks run in a fixed priority order: Commons metadata, then Wikipedia, then web page,
    /// then note, material or worksheet source kinds, then the description prefix, then the file
    /// extension. For a local file with DescriptionLine1 "Word document - 12 pages", the prefix
    /// "Word document" is returned.
    /// </summary>
    public string FileTypeBadgeText
    {
        get
        {
            var commonsSource = WikimediaCommonsSourceInformation.Read(MetadataJson);
            if (commonsSource.IsCommons)
            {
                // MediaKind is matched exactly and case-sensitively. Any other value, including a
                // missing one, gives the document label.
                return commonsSource.MediaKind switch
                {
                    "Image" => "Wikimedia Commons image",
                    "Audio" => "Wikimedia Commons audio",
                    "Video" => "Wikimedia Commons video",
                    _ => "Wikimedia Commons document"
                };
            }

            if (WikipediaProvenance.IsWikipedia(MetadataJson))
            {
                return "Wikipedia source";
            }

            if (WebPageMetadata.IsWebPage(MetadataJson))
            {
                return "Website snapshot";
            }

            if (SourceKind == ContextSourceKind.Note)
            {
                return "NorraVio Note";
            }

            if (SourceKind == ContextSourceKind.TeacherMaterial)
            {
                // FirstNonEmpty returns the trimmed prefix when it is non-blank, otherwise the
                // fixed "Material" fallback. Worksheets work the same way with "Worksheet".
                return FirstNonEmpty(GetDescriptionBeforeSeparator(DescriptionLine1), "Material");
            }

            if (SourceKind == ContextSourceKind.Worksheet)
            {
                return FirstNonEmpty(GetDescriptionBeforeSeparator(DescriptionLine1), "Worksheet");
            }

            var importedType = GetDescriptionBeforeSeparator(DescriptionLine1);
            // Prefixes that describe a state rather than a type are rejected here. For example,
            // "Metadata only - report.docx" falls through to the extension, and ".docx" gives
            // "Word document".
            if (!string.IsNullOrWhiteSpace(importedType)
                && !importedType.Contains("placeholder", StringComparison.OrdinalIgnoreCase)
                && !importedType.Contains("metadata only", StringComparison.OrdinalIgnoreCase))
            {
                return importedType;
            }

            // FilePath wins when it is non-null, even if it is empty. DisplayName is used only
            // when FilePath is null, so "notes.TXT" becomes ".txt" and then "Text file".
            return GetExtensionLabel(FilePath ?? DisplayName);
        }
    }

    /// <summary>
    /// The first block lets items that are not student work, but have extracted text, report that
    /// the text is ready while images are pending, processing is running or has failed, or the
    /// transcript was rejected.
    /// </summary>
    public string ProcessingBadgeText
    {
        get
        {
            if (SourceKind != ContextSourceKind.StudentWork
                && !string.IsNullOrWhiteSpace((ExtractedText)))
            {
                var imagesPending = ContextDocumentMediaMetadata.IsPending(MetadataJson)
                    || ProcessingState is ContextProcessingState.Processing or ContextProcessingState.Failed;
                if (imagesPending || IsTranscriptRejected)
                {
                    // IsPending is asked again, so the wording about images appears only when the
                    // metadata says images are pending. A Processing or Failed state without
                    // pending images gives plain "Text ready".
                    return ContextDocumentMediaMetadata.IsPending(MetadataJson)
                        ? "Text ready - images pending"
                        : "Text ready";
                }
            }

            if (IsTranscriptRejected)
            {
                return "Rejected";
            }

            // Arms are tried in order, and the "_ when" guards match any state. Usable prompt text
            // therefore beats the vision, OCR and metadata-only checks. For example, state Needed
            // with no usable text and RequiresOcr true gives "OCR required".
            return ProcessingState switch
            {
                ContextProcessingState.Failed => "Processing failed",
                ContextProcessingState.Processing => "Processing...",
                _ when HasUsablePromptText => NeedsTranscriptReview ? "Ready - review" : "Ready",
                _ when RequiresVisionProvider => "Not processed",
                _ when RequiresOcr => "OCR required",
                _ when IsMetadataOnly => "Metadata only",
                ContextProcessingState.Ready => RequiresTeacherReview ? "Ready - review" : "Ready",
                _ => "Not processed"
            };
        }
    }

    /// <summary>
    /// Paused and then ForceExclude outrank any content status here. This wording is longer than
    /// ProcessingBadgeText's for the same states.
    /// </summary>
    public string MainStatusText
    {
        get
        {
            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return "Paused";
            }

            if (UseMode is ContextUseMode.ForceExclude)
            {
                return "Ignored";
            }

            if (SourceKind != ContextSourceKind.StudentWork
                && !string.IsNullOrWhiteSpace((ExtractedText)))
            {
                var imagesPending = ContextDocumentMediaMetadata.IsPending(MetadataJson)
                    || ProcessingState is ContextProcessingState.Processing or ContextProcessingState.Failed;
                if (imagesPending || IsTranscriptRejected)
                {
                    return ContextDocumentMediaMetadata.IsPending(MetadataJson)
                        ? "Text available - image analysis pending"
                        : "Text available";
                }
            }

            if (IsTranscriptRejected)
            {
                return "Rejected";
            }

            // Usable text counts as ready only outside Processing and Failed, so a failed item
            // with old text reaches the failure branch below.
            if (HasUsablePromptText
                && ProcessingState is not ContextProcessingState.Processing
                    and not ContextProcessingState.Failed)
            {
                return NeedsTranscriptReview ? "Ready - review" : "Ready";
            }

            if (ProcessingState is ContextProcessingState.Failed)
            {
                // A failed item is split by cause. Vision wording wins over OCR wording when the
                // description text matches both.
                return RequiresVisionProvider
                    ? "Image could not be processed"
                    : RequiresOcr
                        ? "OCR required"
                        : "Processing failed";
            }

            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return "Paused";
            }

            if (UseMode is ContextUseMode.ForceExclude)
            {
                return "Ignored";
            }

            if (IsMetadataOnly)
            {
                return "Metadata only";
            }

            // This is reached only when no earlier rule matched. Ready still checks the teacher
            // review flag, and any state other than Ready or Processing reads "Not processed".
            return ProcessingState switch
            {
                ContextProcessingState.Ready => RequiresTeacherReview ? "Ready - review" : "Ready",
                ContextProcessingState.Processing => "Processing...",
                _ => "Not processed"
            };
        }
    }

    /// <summary>
    /// The list starts with the scope chip, then adds an optional pair of text and images-pending
    /// chips, then one use-mode chip, then at most one chip from the processing chain. The result
    /// is cut to four items.
    /// </summary>
    public IReadOnlyList<ContextItemChip> StatusChips
    {
        get
        {
            var chips = new List<ContextItemChip>
            {
                CreateScopeChip()
            };

            // This check uses ContextDocumentText.DeterministicText(this) rather than
            // ExtractedText directly, unlike the badge and status text properties.
            if (SourceKind != ContextSourceKind.StudentWork
                && !string.IsNullOrWhiteSpace((ContextDocumentText.DeterministicText(this)))
                && ContextDocumentMediaMetadata.IsPending(MetadataJson))
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Text available",
                    ToolTip = "Document text can be used for generation while optional image analysis is pending.",
                    Background = ContextItemChip.Brush("#ECFDF5"),
                    Foreground = ContextItemChip.Brush("#047857")
                });
                chips.Add(new ContextItemChip
                {
                    Text = "Images pending",
                    ToolTip = "Use Process to analyze document images later. Text remains available.",
                    Background = ContextItemChip.Brush("#FEF3C7"),
                    Foreground = ContextItemChip.Brush("#92400E")
                });
            }

            // AutoRespect adds no chip, which leaves room for the processing chip under the
            // four-chip cap.
            if (UseMode == ContextUseMode.ForceExclude)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Ignored",
                    ToolTip = "Ignored for this task/context and excluded from generation.",
                    Background = ContextItemChip.Brush("#FEF3C7"),
                    Foreground = ContextItemChip.Brush("#92400E")
                });
            }
            else if (UseMode == ContextUseMode.ForceInclude)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Included",
                    ToolTip = IsMetadataOnly ? "Included as metadata only; file contents are not available." : "Included for context planning.",
                    Background = ContextItemChip.Brush("#DCFCE7"),
                    Foreground = ContextItemChip.Brush("#166534")
                });
            }

            // The order of the else-if chain sets the priority: failure, then vision, OCR,
            // metadata-only, rejection, ready, processing and needed. A state that matches none of
            // them adds no processing chip.
            if (ProcessingState == ContextProcessingState.Failed)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Processing failed",
                    ToolTip = string.IsNullOrWhiteSpace(ProcessingMessage) ? "Processing failed. Try Process again." : ProcessingMessage,
                    Background = ContextItemChip.Brush("#FEE2E2"),
                    Foreground = ContextItemChip.Brush("#991B1B")
                });
            }
            else if (RequiresVisionProvider)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Not processed",
                    ToolTip = "This image has not been processed yet.",
                    Background = ContextItemChip.Brush("#FEF3C7"),
                    Foreground = ContextItemChip.Brush("#92400E")
                });
            }
            else if (RequiresOcr)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "OCR required",
                    ToolTip = "This file has not been processed yet.",
                    Background = ContextItemChip.Brush("#FEE2E2"),
                    Foreground = ContextItemChip.Brush("#991B1B")
                });
            }
            else if (IsMetadataOnly)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Metadata-only",
                    ToolTip = "Metadata-only: file contents are not available.",
                    Background = ContextItemChip.Brush("#E0F2FE"),
                    Foreground = ContextItemChip.Brush("#075985")
                });
            }
            else if (IsTranscriptRejected)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Rejected",
                    ToolTip = "The AI-generated transcript was rejected and will not be used for generation.",
                    Background = ContextItemChip.Brush("#FEE2E2"),
                    Foreground = ContextItemChip.Brush("#991B1B")
                });
            }
            else if (ProcessingState == ContextProcessingState.Ready
                || (ProcessingState != ContextProcessingState.Processing && HasUsablePromptText))
            {
                chips.Add(new ContextItemChip
                {
                    Text = NeedsTranscriptReview ? "Ready - review" : "Ready",
                    ToolTip = NeedsTranscriptReview
                        ? "AI-generated transcript is available and should be reviewed before classroom use."
                        : SourceKind == ContextSourceKind.TeacherMaterial
                            ? "NorraVio material content is available."
                            : "Processed content is available.",
                    Background = ContextItemChip.Brush("#ECFDF5"),
                    Foreground = ContextItemChip.Brush("#047857")
                });
            }
            else if (ProcessingState == ContextProcessingState.Processing)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Processing...",
                    ToolTip = "Processing is currently running.",
                    Background = ContextItemChip.Brush("#E0F2FE"),
                    Foreground = ContextItemChip.Brush("#075985")
                });
            }
            else if (ProcessingState == ContextProcessingState.Needed)
            {
                chips.Add(new ContextItemChip
                {
                    Text = "Not processed",
                    ToolTip = "File content is not prompt-readable yet.",
                    Background = ContextItemChip.Brush("#F3F4F6"),
                    Foreground = ContextItemChip.Brush("#374151")
                });
            }

            // Example: scope, "Text available", "Images pending", "Ignored" and "Processing
            // failed" make five chips, so the failure chip is dropped by Take(4).
            return chips.Take(4).ToList();
        }
    }

    /// <summary>
    /// Global and Workspace share one label. Material items borrow the owner scope found in their
    /// description lines.
    /// </summary>
    public string ScopeBadgeText => ScopeKind switch
    {
        ContextScopeKind.Global or ContextScopeKind.Workspace => "Workspace",
        ContextScopeKind.Classroom => "Classroom",
        ContextScopeKind.Sequence => "Sequence",
        ContextScopeKind.Lesson => "Lesson",
        ContextScopeKind.Material => MaterialOwnerScopeLabel,
        ContextScopeKind.Worksheet => "Worksheet",
        ContextScopeKind.Evaluation => "Evaluation",
        _ => "Context"
    };

    /// <summary>
    /// Material tooltips reuse MaterialOwnerScopeLabel. Its "Material" result falls to the generic
    /// linked-material sentence.
    /// </summary>
    public string ScopeChipToolTip => ScopeKind switch
    {
        ContextScopeKind.Global or ContextScopeKind.Workspace => "Workspace item: available during this session.",
        ContextScopeKind.Classroom => "Available in the current classroom.",
        ContextScopeKind.Sequence => "Available in the current sequence.",
        ContextScopeKind.Lesson => "Available in the current lesson.",
        ContextScopeKind.Material => MaterialOwnerScopeLabel switch
        {
            "Lesson" => "Available in the current lesson.",
            "Sequence" => "Available in the current sequence.",
            "Classroom" => "Available in the current classroom.",
            _ => "NorraVio material linked to the current teaching context."
        },
        ContextScopeKind.Worksheet => "Available in the current worksheet workflow.",
        ContextScopeKind.Evaluation => "Available in the current evaluation workflow.",
        _ => "Context item."
    };

    /// <summary>
    /// Only Workspace scope reads "Workspace" here. Global maps to "Saved", even though
    /// ScopeBadgeText labels it Workspace.
    /// </summary>
    public string PersistenceBadgeText => ScopeKind switch
    {
        ContextScopeKind.Workspace => "Workspace",
        _ => "Saved"
    };

    /// <summary>
    /// Paused availability hides the use mode. Otherwise AutoRespect and any other value read
    /// "Respected".
    /// </summary>
    public string UseModeBadgeText
    {
        get
        {
            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return "Paused";
            }

            return UseMode switch
            {
                ContextUseMode.ForceInclude => "Included",
                ContextUseMode.ForceExclude => "Excluded",
                _ => "Respected"
            };
        }
    }

    /// <summary>
    /// The threshold is strict and negatives are clamped: 1200 gives "1200 tokens", 1201 gives
    /// "Large context", and -5 gives "0 tokens".
    /// </summary>
    public string TokenBadgeText => TokenEstimate > 1200 ? "Large context" : $"{Math.Max(0, TokenEstimate)} tokens";

    public string PlannerDecisionBadgeText
    {
        get => _plannerDecisionBadgeText;
        set
        {
            if (SetProperty(ref _plannerDecisionBadgeText, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    public string PlannerReasonText
    {
        get => _plannerReasonText;
        set
        {
            if (SetProperty(ref _plannerReasonText, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Selection triggers the bulk refresh so TileBackground, TileBorderBrush and
    /// TileBorderThickness re-read the new value.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                RaisePresentationPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// A null or whitespace decision counts as no active preview. The reason and message detail
    /// texts below follow the same rule.
    /// </summary>
    public string PlannerDetailText => string.IsNullOrWhiteSpace(PlannerDecisionBadgeText)
        ? "Planner: No active preview"
        : $"Planner: {PlannerDecisionBadgeText}";

    public string PlannerReasonDetailText => string.IsNullOrWhiteSpace(PlannerReasonText)
        ? "Reason: No planner reason available."
        : $"Reason: {PlannerReasonText}";

    public string MessageDetailText => string.IsNullOrWhiteSpace(ProcessingMessage)
        ? "Message: No processing message."
        : $"Message: {ProcessingMessage}";

    public string PreviewDetailText
    {
        get
        {
            // The ?? chain takes the first non-null value, not the first non-blank one. With
            // ExtractedPreview "" and Summary "text", the preview is "" and the result is
            // "Preview: No preview available."
            var preview = ExtractedPreview ?? Summary ?? TranscriptText;
            return string.IsNullOrWhiteSpace(preview) ? "Preview: No preview available." : $"Preview: {preview}";
        }
    }

    /// <summary>
    /// The switch is on ProcessingState, but its guard arms ignore the state. The first arm uses
    /// the same text-available rule as ProcessingBadgeText and MainStatusText.
    /// </summary>
    public string ContentStatusText => ProcessingState switch
    {
        _ when SourceKind != ContextSourceKind.StudentWork
            && !string.IsNullOrWhiteSpace((ExtractedText))
            && (
                ContextDocumentMediaMetadata.IsPending(MetadataJson)
                || ProcessingState is ContextProcessingState.Processing or ContextProcessingState.Failed
                || IsTranscriptRejected)
            => ContextDocumentMediaMetadata.IsPending(MetadataJson)
                ? "Content: Text available for generation; image analysis pending"
                : "Content: Text available for generation",
        _ when IsTranscriptRejected => "Content: Rejected",
        ContextProcessingState.Failed => "Content: Processing failed",
        ContextProcessingState.Processing => "Content: Processing",
        _ when HasUsablePromptText =>
            NeedsTranscriptReview ? "Content: Ready - review" : "Content: Ready",
        ContextProcessingState.Ready when IsMetadataOnly => "Content: Metadata only",
        ContextProcessingState.Ready when RequiresTeacherReview => "Content: Ready - review",
        ContextProcessingState.Ready => "Content: Ready",
        _ => "Content: Not processed"
    };

    /// <summary>
    /// Paused availability outranks the use mode, matching UseModeBadgeText, with "Automatic" for
    /// AutoRespect and any unknown mode.
    /// </summary>
    public string UseStatusText
    {
        get
        {
            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return "Use: Paused";
            }

            return UseMode switch
            {
                ContextUseMode.ForceInclude => "Use: Included",
                ContextUseMode.ForceExclude => "Use: Ignored",
                _ => "Use: Automatic"
            };
        }
    }

    /// <summary>
    /// Only Workspace scope is described as session-only. Every other scope, Global included, reads
    /// as saved.
    /// </summary>
    public string StorageStatusText => ScopeKind == ContextScopeKind.Workspace
        ? "Storage: Session only"
        : "Storage: Saved";

    public string AreaStatusText => ScopeKind switch
    {
        ContextScopeKind.Global or ContextScopeKind.Workspace => "Area: Workspace",
        ContextScopeKind.Classroom => "Area: Classroom",
        ContextScopeKind.Sequence => "Area: Sequence",
        ContextScopeKind.Lesson => "Area: Lesson",
        ContextScopeKind.Material => "Area: Materials",
        ContextScopeKind.Worksheet => "Area: Worksheets",
        ContextScopeKind.Evaluation => "Area: Evaluation",
        _ => "Area: Context"
    };

    /// <summary>
    /// Zero and negative estimates both mean no size is known yet.
    /// </summary>
    public string TextSizeText => TokenEstimate <= 0
        ? "Text size: Not available yet"
        : $"Text size: {TokenEstimate} tokens";

    /// <summary>
    /// Failure is checked before Paused here, unlike MainStatusText, so a paused item that failed
    /// shows the failure hint.
    /// </summary>
    public string HintText
    {
        get
        {
            if (ProcessingState == ContextProcessingState.Failed)
            {
                if (HasUsablePromptText)
                {
                    // Example: with ProcessingMessage null, this gives "Processing failed. Try
                    // Process again. Previously extracted text is preserved."
                    return $"{(string.IsNullOrWhiteSpace(ProcessingMessage) ? "Processing failed. Try Process again." : ProcessingMessage)} Previously extracted text is preserved.";
                }

                if (RequiresVisionProvider)
                {
                    return "This image has not been processed yet. Right-click the image and choose Process.";
                }

                if (RequiresOcr)
                {
                    return "This file has not been processed yet.";
                }

                return string.IsNullOrWhiteSpace(ProcessingMessage)
                    ? "The app could not process this file."
                    : ProcessingMessage;
            }

            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return "This material is paused for this session and will not be used until it is resumed.";
            }

            if (UseMode is ContextUseMode.ForceExclude)
            {
                return "This material is known to the app, but it is ignored for this task/context.";
            }

            if (IsMetadataOnly)
            {
                return "The app knows this file, but only its file information is available right now.";
            }

            // Only Ready items get the ready or review hints. Needed or Processing items fall to
            // the not-processed sentence even if text exists.
            if (ProcessingState == ContextProcessingState.Ready)
            {
                if (IsTranscriptRejected)
                {
                    return "This AI-generated transcript was rejected and will not be used for classroom material generation.";
                }

                return RequiresTeacherReview
                    ? "An AI-generated transcript is available. Review it before classroom use."
                    : "This material is ready to use for the current task.";
            }

            return "The app knows this file, but its content has not been processed yet.";
        }
    }

    /// <summary>
    /// Only Workspace, Lesson, Sequence and Classroom have their own explanation. Global, Material,
    /// Worksheet and Evaluation get the rubric sentence.
    /// </summary>
    public string ScopeExplanationText => ScopeKind switch
    {
        ContextScopeKind.Workspace => "Direct source for the current task. Available for this session only.",
        ContextScopeKind.Lesson => "Direct source for this lesson and worksheet generation launched from it.",
        ContextScopeKind.Sequence => "Broader unit material. Relevant excerpts are selected automatically.",
        ContextScopeKind.Classroom => "Class-wide background, constraints, and teaching guidance.",
        _ => "This item is assigned to a persistent context rubric."
    };

    /// <summary>
    /// Paused availability outranks the use mode, the same as in the other use texts.
    /// </summary>
    public string UseExplanationText
    {
        get
        {
            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return "This item stays in Context Manager but is paused for this session and excluded from generation.";
            }

            return UseMode switch
            {
                ContextUseMode.ForceInclude => "This item is included for generation when context is planned.",
                ContextUseMode.ForceExclude => "This item will not be used for generation in this task/context.",
                _ => "This item may be used when relevant for the current task."
            };
        }
    }

    /// <summary>
    /// The priority is failure, then paused, then excluded, then metadata-only, then ready, then a
    /// fallback glyph. The empty result for excluded items hides the overlay through
    /// StatusOverlayVisibility.
    /// </summary>
    public string StatusOverlayGlyph
    {
        get
        {
            if (ProcessingState == ContextProcessingState.Failed)
            {
                return "\uE711";
            }

            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return "\uE769";
            }

            if (UseMode is ContextUseMode.ForceExclude)
            {
                return string.Empty;
            }

            if (IsMetadataOnly)
            {
                return "\uE946";
            }

            if (ProcessingState == ContextProcessingState.Ready)
            {
                return "\uE73E";
            }

            return "\uE10F";
        }
    }

    /// <summary>
    /// The overlay collapses only when StatusOverlayGlyph is empty, which happens for ForceExclude
    /// items that are neither failed nor paused.
    /// </summary>
    public Visibility StatusOverlayVisibility =>
        string.IsNullOrEmpty(StatusOverlayGlyph) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Paused is checked before Failed here, the reverse of the glyph order. ForceExclude is not
    /// considered, because its overlay is hidden.
    /// </summary>
    public string StatusOverlayToolTip
    {
        get
        {
            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return "Paused for this session and excluded from generation.";
            }

            if (ProcessingState == ContextProcessingState.Failed)
            {
                return RequiresVisionProvider
                    ? "Image could not be processed."
                    : RequiresOcr
                        ? "This file has not been processed yet."
                        : "Processing failed.";
            }

            if (IsMetadataOnly)
            {
                return "Metadata-only context.";
            }

            return ProcessingState switch
            {
                ContextProcessingState.Ready => "Ready for context planning.",
                _ => "Content is not processed yet."
            };
        }
    }

    /// <summary>
    /// Usable prompt text outranks paused and metadata-only states. Those two share one brush
    /// value, and the final fallback depends on Ready.
    /// </summary>
    public Brush StatusOverlayBackground
    {
        get
        {
            if (ProcessingState == ContextProcessingState.Failed)
            {
                return Brush("#C42B1C");
            }

            if (HasUsablePromptText)
            {
                return Brush("#107C10");
            }

            if (AvailabilityState is ContextAvailabilityState.Paused)
            {
                return Brush("#2563EB");
            }

            if (IsMetadataOnly)
            {
                return Brush("#2563EB");
            }

            return ProcessingState switch
            {
                ContextProcessingState.Ready => Brush("#107C10"),
                _ => Brush("#8A8886")
            };
        }
    }

    /// <summary>
    /// Like every Brush call here, this allocates a new SolidColorBrush on each read.
    /// </summary>
    public Brush StatusOverlayForeground => Brush("#FFFFFF");

    /// <summary>
    /// Pending removal wins with 0.55. Otherwise only ForceExclude items that are neither failed
    /// nor paused dim to 0.72: ForceExclude with Ready and not paused gives 0.72, while
    /// ForceExclude with Paused gives 1.
    /// </summary>
    public double TileOpacity
    {
        get
        {
            if (IsPendingRemoval)
            {
                return 0.55;
            }

            return UseMode != ContextUseMode.ForceExclude
                || ProcessingState == ContextProcessingState.Failed
                || AvailabilityState is ContextAvailabilityState.Paused
                    ? 1
                    : 0.72;
        }
    }

    public Brush TileBackground
    {
        get
        {
            return IsSelected
                ? Brush("#EFF6FF")
                : Brush("#FFFFFF");
        }
    }

    public Brush TileBorderBrush
    {
        get
        {
            return IsSelected
                ? Brush("#2563EB")
                : Brush("#E5E7EB");
        }
    }

    /// <summary>
    /// The accent comes from the area theme for the item's scope, so a scope change updates it
    /// through the bulk refresh.
    /// </summary>
    public Brush TileAccentBrush => Services.AreaThemeService.Brush(
        Services.AreaThemeService.FromScope(ScopeKind),
        Services.AreaThemeRole.ContextItemAccent);

    public Thickness TileBorderThickness
    {
        get
        {
            return IsSelected
                ? new Thickness(2)
                : new Thickness(1);
        }
    }

    /// <summary>
    /// Only Ready local files without extracted text or transcript qualify, and then any one of
    /// four signals is enough. A Ready local "report.pdf" with no text counts as metadata-only
    /// through IsOfficeOrPdfPlaceholder alone, even without a summary.
    /// </summary>
    public bool IsMetadataOnly => SourceKind == ContextSourceKind.LocalFile
        && ProcessingState == ContextProcessingState.Ready
        && string.IsNullOrWhiteSpace((ExtractedText))
        && string.IsNullOrWhiteSpace((TranscriptText))
        && (
            !string.IsNullOrWhiteSpace((Summary))
            || (DescriptionLine1?.Contains("Metadata only", StringComparison.OrdinalIgnoreCase) ?? false)
            || (ProcessingMessage?.Contains("metadata-only", StringComparison.OrdinalIgnoreCase) ?? false)
            || IsOfficeOrPdfPlaceholder);

    /// <summary>
    /// Readiness is decided by ContextPromptReadinessResolver with the "ContextDisplay" argument.
    /// It is evaluated again on every read, and several status properties read it more than once.
    /// </summary>
    public bool HasUsablePromptText
        => Services.ContextPromptReadinessResolver.Resolve(
            this,
            "ContextDisplay").IsPromptReadable;

    /// <summary>
    /// The transcript review state lives in MetadataJson. These four properties delegate to
    /// ContextTranscriptReviewMetadata, and three of them also pass the transcript text.
    /// </summary>
    public bool HasTeacherReviewedTranscript
        => ContextTranscriptReviewMetadata.IsTeacherReviewed(MetadataJson, TranscriptText);

    public string TranscriptReviewStatus
        => ContextTranscriptReviewMetadata.GetReviewStatus(MetadataJson, TranscriptText);

    public bool IsTranscriptPromptReady
        => ContextTranscriptReviewMetadata.IsPromptReady(MetadataJson, TranscriptText);

    public bool IsTranscriptRejected
        => ContextTranscriptReviewMetadata.IsRejected(MetadataJson);

    /// <summary>
    /// Example: IsAiGeneratedTranscript true, a non-blank TranscriptText, and no rejection or
    /// teacher review in the metadata gives true. Clearing the transcript text gives false.
    /// </summary>
    public bool NeedsTranscriptReview
        => !IsTranscriptRejected
           && !HasTeacherReviewedTranscript
           && !string.IsNullOrWhiteSpace((TranscriptText))
           && (RequiresTeacherReview || IsAiGeneratedTranscript);

    /// <summary>
    /// FirstNonEmpty looks only at the first non-blank of the four texts. "OCR" in Summary is
    /// ignored when DescriptionLine1 has any text. Unlike IsMetadataOnly, ProcessingState is not
    /// checked.
    /// </summary>
    public bool RequiresOcr => SourceKind == ContextSourceKind.LocalFile
        && string.IsNullOrWhiteSpace((ExtractedText))
        && string.IsNullOrWhiteSpace((TranscriptText))
        && (FirstNonEmpty(DescriptionLine1, ProcessingMessage, Summary, ExtractedPreview)
                .Contains("OCR", StringComparison.OrdinalIgnoreCase)
            || FirstNonEmpty(DescriptionLine1, ProcessingMessage, Summary, ExtractedPreview)
                .Contains("No selectable PDF text", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This is a case-insensitive substring test for "vision" on the same chosen text. Most status
    /// chains check it before RequiresOcr, so text matching both reads as a vision case.
    /// </summary>
    public bool RequiresVisionProvider => SourceKind == ContextSourceKind.LocalFile
        && string.IsNullOrWhiteSpace((ExtractedText))
        && string.IsNullOrWhiteSpace((TranscriptText))
        && FirstNonEmpty(DescriptionLine1, ProcessingMessage, Summary, ExtractedPreview)
            .Contains("vision", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each scope maps to an app area whose theme gives the chip brushes. The tooltip always comes
    /// from ScopeChipToolTip, and unknown scopes get a fixed neutral pair through CreateChip.
    /// </summary>
    private ContextItemChip CreateScopeChip()
    {
        return ScopeKind switch
        {
            ContextScopeKind.Global or ContextScopeKind.Workspace =>
                CreateAreaChip(AppAreaKind.Workspace, "Workspace", ScopeChipToolTip),
            ContextScopeKind.Classroom =>
                CreateAreaChip(AppAreaKind.Classroom, "Classroom", ScopeChipToolTip),
            ContextScopeKind.Sequence =>
                CreateAreaChip(AppAreaKind.Sequence, "Sequence", ScopeChipToolTip),
            ContextScopeKind.Lesson =>
                CreateAreaChip(AppAreaKind.Lesson, "Lesson", ScopeChipToolTip),
            ContextScopeKind.Material =>
                MaterialOwnerScopeLabel switch
                {
                    "Lesson" => CreateAreaChip(AppAreaKind.Lesson, "Lesson", ScopeChipToolTip),
                    "Sequence" => CreateAreaChip(AppAreaKind.Sequence, "Sequence", ScopeChipToolTip),
                    "Classroom" => CreateAreaChip(AppAreaKind.Classroom, "Classroom", ScopeChipToolTip),
                    _ => CreateAreaChip(AppAreaKind.Materials, "Materials", ScopeChipToolTip)
                },
            ContextScopeKind.Worksheet =>
                CreateAreaChip(AppAreaKind.Worksheets, "Worksheet", ScopeChipToolTip),
            ContextScopeKind.Evaluation =>
                CreateAreaChip(AppAreaKind.Evaluation, "Evaluation", ScopeChipToolTip),
            _ => CreateChip("Context item", "Context item.", "#F3F4F6", "#374151")
        };
    }

    /// <summary>
    /// The background uses the area's ContextSection theme role and the foreground uses the area's
    /// foreground brush, so scope chips follow the area palette rather than the fixed status
    /// colors.
    /// </summary>
    private static ContextItemChip CreateAreaChip(
        AppAreaKind area,
        string text,
        string toolTip)
    {
        return new ContextItemChip
        {
            Text = text,
            ToolTip = toolTip,
            Background = Services.AreaThemeService.Brush(
                area,
                Services.AreaThemeRole.ContextSection),
            Foreground = Services.AreaThemeService.ForegroundBrush(area)
        };
    }

    /// <summary>
    /// string.Join turns null lines into empty text. The checks are case-insensitive substrings in
    /// the order lesson, sequence, classroom, so "Linked to sequence 3, lesson 2" gives "Lesson".
    /// </summary>
    private string MaterialOwnerScopeLabel
    {
        get
        {
            var owner = string.Join(" ", DescriptionLine1, DescriptionLine2);
            if (owner.Contains("lesson", StringComparison.OrdinalIgnoreCase))
            {
                return "Lesson";
            }

            if (owner.Contains("sequence", StringComparison.OrdinalIgnoreCase))
            {
                return "Sequence";
            }

            if (owner.Contains("classroom", StringComparison.OrdinalIgnoreCase))
            {
                return "Classroom";
            }

            return "Material";
        }
    }

    private static ContextItemChip CreateChip(string text, string toolTip, string background, string foreground)
    {
        return new ContextItemChip
        {
            Text = text,
            ToolTip = toolTip,
            Background = ContextItemChip.Brush(background),
            Foreground = ContextItemChip.Brush(foreground)
        };
    }

    /// <summary>
    /// This returns the first value that is not null or whitespace, trimmed, or an empty string
    /// when there is none. Callers can then call Contains on the result without a null check.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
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
    /// Only these six extensions count. A local .txt or .md file with no text and no summary is
    /// therefore not metadata-only.
    /// </summary>
    private bool IsOfficeOrPdfPlaceholder
    {
        get
        {
            var extension = GetSafeExtension(FilePath ?? DisplayName);
            return extension is ".pdf" or ".doc" or ".docx" or ".odt" or ".pptx" or ".xlsx";
        }
    }

    /// <summary>
    /// Equality uses the default comparer, which is value equality for strings and DateTime. The
    /// bool result tells setters whether to raise extra names, and CallerMemberName supplies the
    /// property name.
    /// </summary>
    private bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Every name here is raised one by one on each qualifying change. Properties missing from this
    /// list, such as IsMetadataOnly, HasUsablePromptText or UseModeLabel, are not refreshed by it.
    /// </summary>
    private void RaisePresentationPropertiesChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileTypeLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileIconGlyph)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileIconVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaterialArtworkPath)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MaterialArtworkVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NorraVioIconVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileTypeBadgeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProcessingBadgeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScopeBadgeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PersistenceBadgeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseModeBadgeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TokenBadgeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlannerDetailText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PlannerReasonDetailText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MessageDetailText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewDetailText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MainStatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusChips)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ContentStatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseStatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StorageStatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AreaStatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextSizeText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HintText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScopeExplanationText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScopeChipToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseExplanationText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusOverlayGlyph)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusOverlayVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusOverlayToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusOverlayBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusOverlayForeground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileOpacity)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PendingContentOpacity)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileBackground)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileBorderBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileAccentBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileBorderThickness)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TranscriptReviewStatus)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTranscriptPromptReady)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTranscriptRejected)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsTranscriptReview)));
    }

    /// <summary>
    /// Separators are tried in the listed order, and the first one found wins even if a later one
    /// appears earlier in the text. "index &gt; 0" ignores a separator at position zero, so "PDF
    /// document - 4 pages" gives "PDF document".
    /// </summary>
    private static string GetDescriptionBeforeSeparator(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return string.Empty;
        }

        foreach (var separator in new[] { " - ", " · ", " Â· " })
        {
            var index = description.IndexOf(separator, StringComparison.Ordinal);
            if (index > 0)
            {
                return description[..index].Trim();
            }
        }

        return description.Trim();
    }

    /// <summary>
    /// The extension is matched lower-case, so "clip.WEBM" gives "Audio". A missing or unknown
    /// extension gives "File".
    /// </summary>
    private static string GetExtensionLabel(string fileName)
    {
        return GetSafeExtension(fileName) switch
        {
            ".pdf" => "PDF document",
            ".doc" or ".docx" => "Word document",
            ".odt" => "OpenDocument text",
            ".txt" => "Text file",
            ".md" => "Markdown",
            ".csv" => "CSV",
            ".wav" or ".mp3" or ".m4a" or ".ogg" or ".flac" or ".webm" => "Audio",
            ".rtf" => "RTF",
            ".pptx" => "PowerPoint",
            ".xlsx" => "Excel",
            _ => "File"
        };
    }

    /// <summary>
    /// Path.GetExtension returns an empty string when there is no dot extension. An
    /// ArgumentException is turned into an empty string, so callers fall to their default arms.
    /// </summary>
    private static string GetSafeExtension(string fileName)
    {
        try
        {
            return Path.GetExtension(fileName).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// This expects six hex digits after an optional '#', with alpha fixed at 255. "#1A2B3C" gives
    /// red 26, green 43 and blue 60, and a shorter string throws while slicing.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var value = hex.TrimStart('#');
        return new SolidColorBrush(Windows.UI.Color.FromArgb(
            255,
            Convert.ToByte(value[..2], 16),
            Convert.ToByte(value.Substring(2, 2), 16),
            Convert.ToByte(value.Substring(4, 2), 16)));
    }
}
