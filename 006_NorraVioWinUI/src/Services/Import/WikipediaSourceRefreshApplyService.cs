/*
 * Applies the user's decision after a Wikipedia refresh check to the saved context item. Keeping
 * the saved version changes nothing. For any other decision, a copy of the item gets fresh
 * provenance; when replacing with the Wikipedia version it also gets the new text and merged
 * web-page metadata. The copy is then persisted, and the changed fields are copied back onto the
 * caller's instance only after a successful write.
 */
namespace NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Models;
using NorraVio.Repositories;

public sealed class ContextItemRepositoryWriter : IContextItemWriter { private readonly ContextManagerService _contextManagerService; public ContextItemRepositoryWriter(ContextManagerService contextManagerService) { _contextManagerService = contextManagerService; } public void UpdateOrInsert(ContextItem item) => _contextManagerService.PersistUpdatedItemWithData(item); }
public sealed class WikipediaSourceRefreshApplyService
{
    private readonly IContextItemWriter _writer;
    public WikipediaSourceRefreshApplyService(IContextItemWriter writer) { _writer = writer; }
    public bool Apply(ContextItem current, WikipediaRefreshCheckResult check, WikipediaRefreshDecision decision)
    {
        // Returns true without writing and without needing a candidate, since nothing has to
        // change.
        if (decision == WikipediaRefreshDecision.KeepSavedVersion) return true;
        if (check.Candidate?.WebPage is null || check.ServiceResult?.Article is null) return false;
        var updated = Clone(current); var candidate = check.Candidate; var useWikipedia = decision == WikipediaRefreshDecision.ReplaceWithWikipediaVersion;
        if (useWikipedia) updated.ExtractedText = candidate.ExtractedText;
        // Any decision other than ReplaceWithWikipediaVersion keeps the saved text, so the hash is
        // recomputed from that text rather than taken from the candidate, keeping the stored hash
        // in step with the stored text.
        var hash = useWikipedia ? (candidate.WebPage.ContentHash ?? "") : WebContentExtractor.ComputeHash(current.ExtractedText ?? "");
        // Provenance is built from the freshly fetched article even when the saved text is kept.
        updated.MetadataJson = WikipediaProvenance.Create(current.MetadataJson, WikipediaLanguage.Catalog.First(x => x.Code == check.Current.LanguageCode), check.ServiceResult.Article, candidate.WebPage.CanonicalUri, hash, DateTime.UtcNow);
        if (useWikipedia) updated.MetadataJson = WebPageMetadata.MergeRefresh(updated.MetadataJson, candidate.WebPage, DateTime.UtcNow, WebPageMetadata.HasTeacherEdits(current.MetadataJson));
        // FilePath switches to the candidate's path for every decision other than keeping the
        // saved version.
        updated.FilePath = candidate.OriginalFilePath; updated.UpdatedAt = DateTime.UtcNow;
        // A writer exception is swallowed and reported as false, and the caller's item is then
        // left unchanged.
        try { _writer.UpdateOrInsert(updated); Copy(updated, current); return true; } catch { return false; }
    }
    private static ContextItem Clone(ContextItem x) => new() { Id = x.Id, DisplayName = x.DisplayName, ScopeKind = x.ScopeKind, ScopeId = x.ScopeId, RubricKey = x.RubricKey, SourceKind = x.SourceKind, AvailabilityState = x.AvailabilityState, ProcessingState = x.ProcessingState, UseMode = x.UseMode, FilePath = x.FilePath, MimeType = x.MimeType, ExtractedText = x.ExtractedText, TranscriptText = x.TranscriptText, IsAiGeneratedTranscript = x.IsAiGeneratedTranscript, RequiresTeacherReview = x.RequiresTeacherReview, ExtractedPreview = x.ExtractedPreview, TokenEstimate = x.TokenEstimate, Summary = x.Summary, MetadataJson = x.MetadataJson, ProcessingMessage = x.ProcessingMessage, DescriptionLine1 = x.DescriptionLine1, DescriptionLine2 = x.DescriptionLine2, ProcessedAt = x.ProcessedAt, CreatedAt = x.CreatedAt, UpdatedAt = x.UpdatedAt };
    private static void Copy(ContextItem from, ContextItem to) { to.ExtractedText = from.ExtractedText; to.FilePath = from.FilePath; to.MetadataJson = from.MetadataJson; to.UpdatedAt = from.UpdatedAt; }
}
