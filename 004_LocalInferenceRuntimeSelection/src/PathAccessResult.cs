namespace LocalInference.RuntimeSelection;

/// <summary>
/// Result of reading a condition path; Found stays apart from Value so a found null differs from a missing path.
/// </summary>
public sealed record PathAccessResult(bool Found, object? Value, string? ErrorCode);
