/*
 * Enums for importing Wikimedia Commons media: the kind of a file, the filter a search applies,
 * and the error codes a search, licence check or download can end with.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.Services.Import;

public enum WikimediaCommonsMediaKind
{
    Image = 0,
    Audio,
    Video,
    Document
}

public enum WikimediaCommonsMediaFilter
{
    /// <summary>
    /// Zero, so an uninitialised filter is AllSupported.
    /// </summary>
    AllSupported = 0,
    Images,
    Audio,
    Video,
    PdfDocuments
}

public enum WikimediaCommonsError
{
    InvalidQuery = 0,
    InvalidFileIdentity,
    NotFound,
    RateLimited,
    HttpError,
    TransportFailure,
    RequestTimeout,
    Cancelled,
    MalformedResponse,
    UnsupportedMediaType,
    UnsafeDownloadUrl,
    MissingLicenceMetadata,
    UnsupportedLicence,
    MissingAttributionData,
    FileTooLarge,
    DownloadFailed,
    HashMismatch,
    InvalidFileMetadata,
    StorageFailed,
    RedirectRejected
}
