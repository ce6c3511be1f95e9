/*
 * Search request for Wikimedia Commons, with the metadata language defaulting to "en" and the
 * limit to 20.
 */
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace NorraVio.WinUI.Services.Import;

public sealed record WikimediaCommonsSearchRequest(
    string Query,
    WikimediaCommonsMediaFilter Filter,
    string MetadataLanguageCode = "en",
    int Limit = 20);
