namespace NorraVio.WinUI.Models.Startup;

/// <summary>
/// Encrypted settings document shape for V1.0.1 backup preferences.
/// </summary>
/// <param name="AutomaticLocalBackupEnabled">User permits daily encrypted local backup attempts.</param>
/// <param name="LocalBackupRepositoryPath">Absolute local folder used when local backup is enabled.</param>
/// <param name="CloudBackupEnabled">Future prerelease toggle for post-boundary uploads.</param>
/// <param name="CloudProviderType">Selected prospective provider family (stored only in V1.0.1).</param>
/// <param name="CloudDestinationPath">Opaque provider folder path or logical endpoint name.</param>
/// <param name="LastSuccessfulLocalBackupUtc">Timestamp of the latest verified local backup, automatic or not.</param>
/// <param name="LastSuccessfulCloudCopyUtc">Timestamp from verified future cloud copy.</param>
public sealed record BackupSettingsProjection
{
    /// <summary>
    /// A settings document that omits this field deserializes as enabled, so daily local backup
    /// stays on unless the user turns it off explicitly.
    /// </summary>
    public bool AutomaticLocalBackupEnabled { get; init; } = true;

    /// <summary>
    /// The default is read from ApplicationDataPaths when the record is built, so each new instance
    /// follows that value rather than a stored path.
    /// </summary>
    public string LocalBackupRepositoryPath { get; init; } =
        Services.ApplicationDataPaths.BackupsDirectory;

    public bool CloudBackupEnabled { get; init; }

    /// <summary>
    /// None means no provider chosen. Cloud copy stays inert whenever this is None, even if
    /// CloudBackupEnabled is true.
    /// </summary>
    public CloudBackupProviderType CloudProviderType { get; init; } = CloudBackupProviderType.None;

    public string? CloudDestinationPath { get; init; }

    /// <summary>
    /// Null means no verified local backup has been recorded yet, which is different from a backup
    /// that failed.
    /// </summary>
    public DateTimeOffset? LastSuccessfulLocalBackupUtc { get; init; }

    public DateTimeOffset? LastSuccessfulCloudCopyUtc { get; init; }
}
