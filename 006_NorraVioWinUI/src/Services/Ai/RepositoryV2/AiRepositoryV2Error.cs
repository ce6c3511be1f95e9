/*
 * Lists the V2 repository failure codes. None is declared first, so it is the default value of 0.
 * The codes run through fetching and parsing, catalog and snapshot checks, package download and
 * integrity, consent, profile resolution and activation, signing keys, cancellation and storage.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public enum AiRepositoryV2Error
{
    None,
    RepositoryUnavailable,
    ResponseTooLarge,
    InvalidJson,
    CatalogSchemaInvalid,
    CatalogIdentityInvalid,
    CatalogSignatureInvalid,
    CatalogRollbackRejected,
    SnapshotSizeMismatch,
    SnapshotHashMismatch,
    SnapshotSignatureInvalid,
    SnapshotSchemaInvalid,
    RepositorySemanticInvalid,
    UnsafeRepositoryPath,
    PackageManifestInvalid,
    PackageIntegrityInvalid,
    PackageDownloadFailed,
    PackageHashMismatch,
    ExplicitConsentRequired,
    ArtifactRevoked,
    ProfileNotFound,
    ProfileTargetUnsupported,
    ProfileIncomplete,
    ArtifactAmbiguous,
    AdapterUnavailable,
    ProfileVerificationFailed,
    ProfileActivationFailed,
    ManualBindingReplacementRequiresConsent,
    UnknownSigningKey,
    SigningKeyUnavailable,
    Cancelled,
    StorageFailure,
    ArtifactAlreadyInstalled,
    ArtifactAuthorizationFailed,
}
