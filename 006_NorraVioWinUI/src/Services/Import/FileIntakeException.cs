namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Carries a failure kind alongside the message so callers can react to the kind, not the text.
/// </summary>
public sealed class FileIntakeException : Exception
{
    public FileIntakeException(FileIntakeFailureKind kind, string message) : base(message)
    {
        Kind = kind;
    }

    public FileIntakeFailureKind Kind { get; }
}
