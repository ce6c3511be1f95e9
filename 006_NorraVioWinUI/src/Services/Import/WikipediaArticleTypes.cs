/*
 * Enums for fetching a Wikipedia article and refreshing a saved copy: service error codes, the
 * decision applied to the saved copy, and the state a refresh check reports.
 */
namespace NorraVio.WinUI.Services.Import;

public enum WikipediaArticleServiceError
{
    InvalidLanguage = 0,
    InvalidArticleIdentity,
    ArticleNotFound,
    ArticleUnavailable,
    RateLimited,
    HttpError,
    TransportFailure,
    RequestTimeout,
    Cancelled,
    MalformedResponse,
    MissingArticleHtml,
    UnsupportedContentModel,
    UnexpectedFailure
}

public enum WikipediaRefreshDecision
{
    KeepSavedVersion = 0,
    ReplaceWithWikipediaVersion,
    UpdateSourceInformationOnly
}

public enum WikipediaRefreshState
{
    /// <summary>
    /// Refresh states pair a revision change with a text change, so a new revision with identical
    /// text is told apart from an edited one.
    /// </summary>
    UnchangedRevision = 0,
    ChangedRevisionAndChangedText,
    ChangedRevisionAndSameText,
    RevisionUnavailableAndUnchangedText,
    RevisionUnavailableAndChangedText,
    ArticleMoved,
    ArticleNotFound,
    ArticleUnavailable,
    RateLimited,
    InvalidStoredMetadata,
    Failed,
    Cancelled
}
