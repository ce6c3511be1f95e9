namespace LlamaServerStandIn;

/// <summary>
/// What the stand-in "generates" for one request: the content, the token count it reports and
/// the finish reason ("stop", or "length" when max_tokens/n_predict cut the text short).
/// </summary>
public sealed record Answer(string Content, IReadOnlyList<string> Pieces, int CompletionTokens, bool Truncated);
