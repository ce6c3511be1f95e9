namespace NorraVio.WinUI.Models.Creative;

/// <summary>
/// Represents a generated creative artifact stored on disk, together with the
/// runtime and model that produced it.
/// </summary>
/// <param name="ArtifactId">Unique identifier for the artifact.</param>
/// <param name="ArtifactType">Category of the artifact.</param>
/// <param name="FilePath">Path to the generated file on disk.</param>
/// <param name="MimeType">MIME type of the generated file.</param>
/// <param name="WizardId">Identifier of the wizard that produced the artifact.</param>
/// <param name="RuntimeId">Identifier of the local inference runtime that created the artifact.</param>
/// <param name="RuntimeVersion">Version string of the inference runtime.</param>
/// <param name="ModelId">Identifier of the model used to produce the artifact.</param>
/// <param name="ModelVersion">Version string of the model.</param>
/// <param name="CreatedAtUtc">UTC timestamp at which the artifact was created.</param>
public sealed record CreativeArtifact(
    string ArtifactId,
    string ArtifactType,
    string FilePath,
    string MimeType,
    string WizardId,
    string RuntimeId,
    string RuntimeVersion,
    string ModelId,
    string ModelVersion,
    DateTimeOffset CreatedAtUtc);
