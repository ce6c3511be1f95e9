namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Carries a failure kind alongside the message so callers can react to the kind, not the text.
/// It is an IOException: callers that do not ask for the kind (the teacher audio processing) treat
/// it as the file failure it is.
/// </summary>
public sealed class FileIntakeException : IOException
{
    public FileIntakeException(FileIntakeFailureKind kind, string message) : base(message)
    {
        Kind = kind;
    }

    public FileIntakeFailureKind Kind { get; }
}
