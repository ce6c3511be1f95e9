namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Carries a TeachingDataTransferCodes value and a message that is safe to show.
/// </summary>
public sealed class TeachingDataTransferException : Exception
{
    public TeachingDataTransferException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
