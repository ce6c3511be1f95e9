/*
 * Immutable records listing an installed package's files, with size and SHA-256, and its typed
 * exports.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public sealed record AiInstalledFileReceipt(
    string RelativePath,
    long SizeBytes,
    string Sha256);

public sealed record AiInstalledExportReceipt(
    string ExportId,
    string RelativePath,
    AiPackageExportType Type);
