namespace NorraVio.Repositories;

/// <summary>
/// Indicates invalid input supplied to a repository method.
/// </summary>
public sealed class RepositoryValidationException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so existing handlers for that type also catch it.
    /// </summary>
    public RepositoryValidationException(string message)
        : base(message)
    {
    }
}
