using System.Collections.ObjectModel;
using System.Text.Json;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Session-scoped draft registry with recovery snapshots.
/// </summary>
public sealed class SessionDraftRegistry
{
    public ObservableCollection<SessionDraftItem> Drafts { get; } = [];
    public event EventHandler? DraftsChanged;

    public bool HasDrafts => Drafts.Count > 0;

    public IReadOnlyList<DraftRecoverySnapshot> RecoverySnapshots { get; private set; }
    public bool HasRecoverySnapshots => RecoverySnapshots.Count > 0;

    private readonly DraftRecoveryStore _recoveryStore;
    private readonly ShellNavigationService _navigationService;
    private readonly IAppStatusMessageService _appStatusMessageService;
    private readonly HashSet<string> _recoveryFailureWarnings = new(StringComparer.OrdinalIgnoreCase);

    public SessionDraftRegistry(DraftRecoveryStore recoveryStore, ShellNavigationService navigationService, IAppStatusMessageService appStatusMessageService)
    {
        _recoveryStore = recoveryStore;
        _navigationService = navigationService;
        _appStatusMessageService = appStatusMessageService;
        // The handler is attached before the first LoadAll, so failures from the store are
        // reported for drafts loaded here as well as for later ones.
        _recoveryStore.WriteFailed += RecoveryStore_WriteFailed;
        RecoverySnapshots = recoveryStore.LoadAll();
        // Each stored snapshot becomes a draft with status RecoverySnapshotAvailable, which
        // IsDirty counts as dirty. These drafts keep the order LoadAll returns, because only
        // Upsert sorts.
        foreach (var snapshot in RecoverySnapshots)
        {
            Drafts.Add(CreateRecoveryDraft(snapshot));
        }
    }

    /// <summary>
    /// The order is by category rank, then newest update first, then newest creation, then title
    /// ignoring case. The update key is UpdatedAtUtc, or LastEditedAt converted to UTC when
    /// UpdatedAtUtc is default. For example, two Lesson drafts updated at 10:00 and 09:00 list the
    /// 10:00 one first.
    /// </summary>
    public IReadOnlyList<SessionDraftItem> GetDirtyDraftsSorted()
    {
        return Drafts
            .Where(IsDirty)
            .OrderBy(GetCategorySortOrder)
            .ThenByDescending(item => item.UpdatedAtUtc != default ? item.UpdatedAtUtc : item.LastEditedAt.ToUniversalTime())
            .ThenByDescending(item => item.CreatedAtUtc)
            .ThenBy(item => item.DisplayTitle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static bool IsDirty(SessionDraftItem draft)
    {
        return draft.Status is SessionDraftStatus.Unsaved or SessionDraftStatus.Dirty or SessionDraftStatus.DirtyInSession or SessionDraftStatus.RecoverySnapshotAvailable or SessionDraftStatus.SaveFailed;
    }

    /// <summary>
    /// The rank runs from Workspace at 0 to Worksheets at 5. An unlisted category also gets 0, so
    /// it sorts together with Workspace.
    /// </summary>
    public static int GetCategorySortOrder(SessionDraftItem draft)
    {
        return draft.Category switch
        {
            SessionDraftContextCategory.Workspace => 0,
            SessionDraftContextCategory.Classroom => 1,
            SessionDraftContextCategory.Sequence => 2,
            SessionDraftContextCategory.Lesson => 3,
            SessionDraftContextCategory.Materials => 4,
            SessionDraftContextCategory.Worksheets => 5,
            _ => 0
        };
    }

    public void Upsert(SessionDraftItem draft)
    {
        // A fresh upsert clears the one-warning-per-draft guard, so a later write failure for this
        // id shows the warning again.
        _recoveryFailureWarnings.Remove(draft.Id);
        var existing = Drafts.FirstOrDefault(item => string.Equals(item.Id, draft.Id, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            Drafts.Add(draft);
        }
        else
        {
            // The incoming item inherits the stored creation time, so replacing a draft keeps its
            // creation tiebreak and the creation time written to its snapshot. Ids match ignoring
            // case.
            draft.CreatedAtUtc = existing.CreatedAtUtc;
            var index = Drafts.IndexOf(existing);
            Drafts[index] = draft;
        }

        // Sorting runs before the event, so DraftsChanged listeners see the final order.
        SortDrafts();
        // A recovery copy is scheduled only while the draft is dirty and has a non-blank payload.
        // Clean drafts keep whatever snapshot the store already holds until Remove deletes it.
        if (IsDirty(draft) && !string.IsNullOrWhiteSpace(draft.RecoveryPayloadJson))
        {
            _recoveryStore.ScheduleWrite(new DraftRecoverySnapshot(
                1,
                draft.Id,
                draft.Kind,
                draft.Category,
                draft.DisplayTitle,
                draft.CreatedAtUtc,
                draft.UpdatedAtUtc,
                draft.ClassroomId,
                draft.SequenceId,
                draft.LessonId,
                draft.RecoveryPayloadJson,
                draft.RecoveryNavigationId));
            RecoverySnapshots = _recoveryStore.LoadAll();
        }

        DraftsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This runs when the store reports a failed write. It marks the matching draft SaveFailed and
    /// ignores ids that are no longer in Drafts.
    /// </summary>
    private void RecoveryStore_WriteFailed(object? sender, DraftRecoveryWriteFailedEventArgs e)
    {
        var draft = Drafts.FirstOrDefault(item => string.Equals(item.Id, e.DraftId, StringComparison.OrdinalIgnoreCase));
        if (draft is null)
        {
            return;
        }

        draft.Status = SessionDraftStatus.SaveFailed;
        // HashSet.Add returns false for an id already warned about, so repeated failures for one
        // draft raise only one status message until Upsert clears the entry.
        if (_recoveryFailureWarnings.Add(e.DraftId))
        {
            _appStatusMessageService.ShowWarning(
                "Your changes are still open, but NorraVio could not update the recovery copy.",
                "draft-recovery",
                sourceArea: "Recovery");
        }

        DraftsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For an unknown id this returns without touching the store. Otherwise the draft is marked
    /// Discarded, dropped from the collection and deleted from the store, and the snapshot list is
    /// reloaded.
    /// </summary>
    public void Remove(string draftId)
    {
        var draft = Drafts.FirstOrDefault(item => string.Equals(item.Id, draftId, StringComparison.OrdinalIgnoreCase));
        if (draft is null)
        {
            return;
        }

        draft.Status = SessionDraftStatus.Discarded;
        Drafts.Remove(draft);
        _recoveryStore.Remove(draftId);
        RecoverySnapshots = _recoveryStore.LoadAll();
        DraftsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This passes straight through to the store and reads the persisted payload by draft id.
    /// </summary>
    public bool TryReadRecoveryPayload<T>(string draftId, out T? payload)
    {
        return _recoveryStore.TryRead(draftId, out payload);
    }

    public async Task<bool> SaveAsync(SessionDraftItem draft)
    {
        // Saving is visible to bindings while the draft's own save delegate runs.
        draft.Status = SessionDraftStatus.Saving;
        bool saved;
        try
        {
            saved = await draft.SaveAsync();
        }
        catch (Exception)
        {
            // A thrown exception is treated the same as a false result. The draft stays in the
            // registry so the user can retry.
            draft.Status = SessionDraftStatus.SaveFailed;
            return false;
        }

        if (saved)
        {
            draft.Status = SessionDraftStatus.Saved;
            // A successful save removes the draft and deletes its recovery copy from the store.
            Remove(draft.Id);
        }
        else
        {
            draft.Status = SessionDraftStatus.SaveFailed;
        }

        return saved;
    }

    public async Task DiscardAsync(SessionDraftItem draft)
    {
        try
        {
            // Exceptions from the draft's discard delegate are swallowed, so removal from the
            // registry and the store always happens.
            await draft.DiscardAsync();
        }
        catch (Exception)
        {
        }

        Remove(draft.Id);
    }

    /// <summary>
    /// Each item is moved into its target slot in turn. Slots before the current index are already
    /// final, so one pass is enough. Move raises move notifications rather than a collection reset.
    /// </summary>
    private void SortDrafts()
    {
        var sorted = GetDirtyAndNonDirtySorted();
        for (var index = 0; index < sorted.Count; index++)
        {
            var draft = sorted[index];
            var currentIndex = Drafts.IndexOf(draft);
            if (currentIndex >= 0 && currentIndex != index)
            {
                Drafts.Move(currentIndex, index);
            }
        }
    }

    /// <summary>
    /// This uses the same keys as GetDirtyDraftsSorted but without the dirty filter. The two
    /// orderings should be changed together.
    /// </summary>
    private IReadOnlyList<SessionDraftItem> GetDirtyAndNonDirtySorted()
    {
        return Drafts
            .OrderBy(GetCategorySortOrder)
            .ThenByDescending(item => item.UpdatedAtUtc != default ? item.UpdatedAtUtc : item.LastEditedAt.ToUniversalTime())
            .ThenByDescending(item => item.CreatedAtUtc)
            .ThenBy(item => item.DisplayTitle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A restored draft cannot be saved in place. Its SaveAsync returns false, which makes the
    /// registry's SaveAsync mark it SaveFailed, and its discard delegate does nothing beyond the
    /// registry's own removal.
    /// </summary>
    private SessionDraftItem CreateRecoveryDraft(DraftRecoverySnapshot snapshot)
    {
        return new SessionDraftItem
        {
            Id = snapshot.DraftId,
            Kind = snapshot.Kind,
            Category = snapshot.Category,
            Title = snapshot.Title,
            Status = SessionDraftStatus.RecoverySnapshotAvailable,
            LastEditedAt = snapshot.UpdatedAtUtc.ToLocalTime(),
            CreatedAtUtc = snapshot.CreatedAtUtc,
            UpdatedAtUtc = snapshot.UpdatedAtUtc,
            ClassroomId = snapshot.ClassroomId,
            SequenceId = snapshot.SequenceId,
            LessonId = snapshot.LessonId,
            RecoveryPayloadJson = snapshot.PayloadJson,
            RecoveryNavigationId = snapshot.NavigationId,
            ContinueAsync = () =>
            {
                // Continue reopens the editor for this snapshot instead of resuming a live
                // session.
                NavigateToRecovery(snapshot);
                return Task.CompletedTask;
            },
            SaveAsync = () => Task.FromResult(false),
            DiscardAsync = () => Task.CompletedTask
        };
    }

    private void NavigateToRecovery(DraftRecoverySnapshot snapshot)
    {
        // Without a stored NavigationId, the target id is the part of DraftId after the first
        // colon. For example, "lesson:42" gives "42". An id with no colon has IndexOf of -1, so
        // the slice starts at 0 and the whole id is used.
        var navigationId = !string.IsNullOrWhiteSpace(snapshot.NavigationId)
            ? snapshot.NavigationId!
            : snapshot.DraftId[(snapshot.DraftId.IndexOf(':') + 1)..];

        JsonElement payload = default;
        // A kind other than these three matches no case, so nothing is navigated.
        switch (snapshot.Kind)
        {
            case SessionDraftKind.Material:
                var registry = new MaterialsStudioWizardRegistry();
                var wizard = registry.FindById(navigationId);
                try
                {
                    // A payload that is not valid JSON leaves payload at default. Its ValueKind is
                    // then Undefined, so openAsCopy is false and every GetStringProperty call
                    // returns null.
                    using var document = JsonDocument.Parse(snapshot.PayloadJson);
                    payload = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                }

                // Only a literal JSON true opens the material as a copy. Anything else opens it
                // for editing.
                var openAsCopy = payload.ValueKind == JsonValueKind.Object
                    && payload.TryGetProperty("OpenAsCopy", out var copyElement)
                    && copyElement.ValueKind == JsonValueKind.True;
                _navigationService.NavigateToMaterialWizard(new MaterialWizardNavigationParameter
                {
                    WizardId = GetStringProperty("LiveWizardId") ?? wizard?.LiveWizardId ?? navigationId,
                    RegistryMicroWizardId = GetStringProperty("RegistryMicroWizardId") ?? wizard?.Id,
                    IntendedSkeletonId = GetStringProperty("IntendedSkeletonId") ?? wizard?.IntendedSkeletonId,
                    CapabilityId = wizard is null ? null : new MaterialTypeId(wizard.Id),
                    MaterialId = GetStringProperty("SourceMaterialId"),
                    OpenAsCopy = openAsCopy,
                    OpenForEdit = !openAsCopy,
                    RecoveryDraftId = snapshot.DraftId,
                    ClassroomId = snapshot.ClassroomId,
                    SequenceId = snapshot.SequenceId,
                    LessonId = snapshot.LessonId
                });
                break;
            case SessionDraftKind.Worksheet:
                _navigationService.NavigateToWorksheetStudio(new WorksheetStudioNavigationParameter
                {
                    ClassroomId = snapshot.ClassroomId,
                    SequenceId = snapshot.SequenceId,
                    LessonId = snapshot.LessonId,
                    DraftInstanceId = navigationId
                });
                break;
            case SessionDraftKind.Lesson:
                _navigationService.NavigateToLessonStudio(new LessonStudioNavigationParameter
                {
                    LessonId = navigationId,
                    ClassroomId = snapshot.ClassroomId,
                    SequenceId = snapshot.SequenceId
                });
                break;
        }

        // This local function reads the payload captured above. It returns null when the payload
        // is not an object, when the property is absent, or when the value is not a JSON string.
        string? GetStringProperty(string name)
        {
            if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(name, out var element))
                return null;
            return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        }
    }
}
