namespace NorraVio.WinUI.Services;

using NorraVio.Services;

/// <summary>
/// Builds the material workspace DTO from the full material view; linked artifact titles come from
/// the worksheet view service.
/// </summary>
public sealed class RealMaterialFacade : IMaterialFacade
{
    private readonly MaterialFullViewService _materialFullViewService;
    private readonly WorksheetFullViewService _worksheetFullViewService;

    public RealMaterialFacade(MaterialFullViewService materialFullViewService, WorksheetFullViewService worksheetFullViewService)
    {
        _materialFullViewService = materialFullViewService;
        _worksheetFullViewService = worksheetFullViewService;
    }

    public Task<MaterialDto> GetMaterialAsync(string materialId)
    {
        var view = _materialFullViewService.Get(materialId);
        return Task.FromResult(new MaterialDto
        {
            Title = view.Material.Title,
            MaterialType = view.Material.MaterialType.ToString(),
            SourceType = view.Material.SourceType.ToString(),
            LanguageCode = view.Material.LanguageCode,
            SummaryText = view.Material.SummaryText,
            ContentText = view.Material.ContentText,
            ChunkSummaries = MapChunks(view.Chunks),
            LinkedArtifactTitles = MapLinkedArtifacts(view.LinkedArtifactIds)
        });
    }

    private static IReadOnlyList<string> MapChunks(IReadOnlyList<NorraVio.Models.MaterialChunk> chunks)
    {
        var summaries = new List<string>();
        foreach (var chunk in chunks)
        {
            // Untitled chunks are labeled by index, for example index 2 gives "Chunk 2".
            var summary = string.IsNullOrWhiteSpace(chunk.Title)
                ? $"Chunk {chunk.ChunkIndex}"
                : chunk.Title;
            summaries.Add(summary);
        }

        return summaries;
    }

    private IReadOnlyList<string> MapLinkedArtifacts(IReadOnlyList<string> artifactIds)
    {
        var titles = new List<string>();
        foreach (var artifactId in artifactIds)
        {
            // Any failure while loading a linked artifact shows its raw id instead, so one missing
            // or broken link does not stop the material from opening.
            try
            {
                var artifact = _worksheetFullViewService.Get(artifactId);
                titles.Add(artifact.Artifact.Title);
            }
            catch
            {
                titles.Add(artifactId);
            }
        }

        return titles;
    }
}
