/*
 * Artifacts come either from a draft or from a document output package with optional draft
 * metadata, and both factories default their assets to null. An artifact exports to a Markdown
 * string or to package bytes, and each form has a matching import that returns an import result.
 * The file methods do the same work asynchronously against a path.
 */
using System.IO;
using NorraVio.Models.DocumentOutput;
using NorraVio.Models.Exchange;

namespace NorraVio.WinUI.Services.Exchange;

/// <summary>Create, export and import the Markdown plus package exchange artifact.</summary>
public interface ISoldeRenExchangeService
{
    SoldeRenExchangeArtifact CreateArtifact(
        SoldeRenExchangeDraft draft,
        IReadOnlyList<SoldeRenExchangeAssetInput>? assets = null);

    SoldeRenExchangeArtifact CreateFromDocumentOutput(
        DocumentOutputPackage package,
        SoldeRenExchangeDraft? metadata = null,
        IReadOnlyList<SoldeRenExchangeAssetInput>? assets = null);

    string ExportMarkdown(SoldeRenExchangeArtifact artifact);
    /// <summary>
    /// Returns the whole package in memory. Because ImportPackage takes a Stream, these bytes must
    /// be wrapped, for example in a MemoryStream, to be read back.
    /// </summary>
    byte[] ExportPackage(SoldeRenExchangeArtifact artifact);
    SoldeRenExchangeImportResult ImportMarkdown(string markdown);
    SoldeRenExchangeImportResult ImportPackage(Stream packageStream);

    Task ExportFileAsync(SoldeRenExchangeArtifact artifact, string targetPath, CancellationToken cancellationToken = default);
    Task<SoldeRenExchangeImportResult> ImportFileAsync(string sourcePath, CancellationToken cancellationToken = default);
}
