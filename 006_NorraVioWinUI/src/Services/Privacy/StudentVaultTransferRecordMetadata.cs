namespace NorraVio.WinUI.Services.Privacy;

/// <summary>Describes one encrypted vault record in a transfer package, without its payload.</summary>
public sealed class StudentVaultTransferRecordMetadata
{
    public string Reference { get; set; } = string.Empty;
    public string OwnerKind { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public int PayloadSchemaVersion { get; set; }
    public int RecordVersion { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
}
