namespace NorraVio.WinUI.Services.Import;

/// <summary>Turns an article service failure into the sentence shown to the teacher.</summary>
public static class WikipediaArticleErrorPresenter
{
    public static string Message(WikipediaArticleServiceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.IsSuccess)
        {
            return "The Wikipedia article was loaded.";
        }

        return result.Error switch
        {
            WikipediaArticleServiceError.InvalidLanguage => "This Wikipedia language edition is not supported.",
            WikipediaArticleServiceError.InvalidArticleIdentity => "Select a Wikipedia article first.",
            WikipediaArticleServiceError.ArticleNotFound => "The Wikipedia article was not found.",
            WikipediaArticleServiceError.ArticleUnavailable => "The Wikipedia article is currently unavailable.",
            WikipediaArticleServiceError.RateLimited => result.RetryAfter is { } retry
                ? $"Wikipedia is temporarily limiting requests. Try again in {Math.Max(1, (int)Math.Ceiling(retry.TotalSeconds))} seconds."
                : "Wikipedia is temporarily limiting requests. Try again later.",
            WikipediaArticleServiceError.HttpError => result.HttpStatusCode is { } status
                ? $"Wikipedia returned an error ({(int)status})."
                : "Wikipedia returned an error.",
            WikipediaArticleServiceError.TransportFailure => "Wikipedia could not be reached. Previously imported articles remain available offline.",
            WikipediaArticleServiceError.RequestTimeout => "Wikipedia did not respond in time. Try again.",
            WikipediaArticleServiceError.Cancelled => "Loading the Wikipedia article was canceled.",
            WikipediaArticleServiceError.MalformedResponse => "Wikipedia returned an unexpected response.",
            WikipediaArticleServiceError.MissingArticleHtml => "Wikipedia returned no article content.",
            WikipediaArticleServiceError.UnsupportedContentModel => "This Wikipedia page is not a regular article and cannot be imported.",
            _ => "The Wikipedia article could not be loaded."
        };
    }
}
