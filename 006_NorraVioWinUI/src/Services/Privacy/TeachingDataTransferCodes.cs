namespace NorraVio.WinUI.Services.Privacy;

public static class TeachingDataTransferCodes
{
    public const string Exported = "TeachingDataTransfer.Exported";
    public const string Imported = "TeachingDataTransfer.Imported";
    public const string Ready = "TeachingDataTransfer.Ready";
    public const string PasswordRequired = "TeachingDataTransfer.PasswordRequired";
    public const string WrongPassword = "TeachingDataTransfer.WrongPassword";
    public const string PackageInvalid = "TeachingDataTransfer.PackageInvalid";
    public const string SourceUnavailable = "TeachingDataTransfer.SourceUnavailable";
    public const string DestinationUnavailable = "TeachingDataTransfer.DestinationUnavailable";
    public const string TargetNotEmpty = "TeachingDataTransfer.TargetNotEmpty";
    public const string HasAttachment = "TeachingDataTransfer.HasAttachment";
}
