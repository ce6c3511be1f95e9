using NorraVio.Models.Exchange;

namespace NorraVio.WinUI.Services.Exchange;

/// <summary>Artifact is set only when the import succeeded; Errors explains a refused import.</summary>
public sealed record SoldeRenExchangeImportResult(bool Success, SoldeRenExchangeArtifact? Artifact, IReadOnlyList<string> Errors);
