using System;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>One immutable package export.</summary>
public sealed record AiPackageExport(string ExportId, string Path, AiPackageExportType Type);
