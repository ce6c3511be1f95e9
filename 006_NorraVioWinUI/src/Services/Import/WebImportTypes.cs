/*
 * Enums that grade how readable a web page's extracted text is and classify why a web import
 * failed.
 */
namespace NorraVio.WinUI.Services.Import;

public enum WebExtractionQuality
{
    Reliable = 0,
    UsableWithReview,
    NoReadableContent
}

public enum WebImportErrorCategory
{
    /// <summary>
    /// Zero, so an unset category means no error.
    /// </summary>
    None = 0,
    InvalidUrl,
    UnsupportedScheme,
    BlockedAddress,
    NetworkUnavailable,
    DnsFailure,
    ConnectionFailure,
    RequestTimeout,
    TlsFailure,
    TooManyRedirects,
    HttpError,
    UnsupportedContentType,
    ResponseTooLarge,
    EmptyResponse,
    NoReadableContent,
    ExtractionFailure,
    Cancelled
}
