using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed record WorksheetOutputSnapshot(
    TeachingWorksheet Worksheet,
    IReadOnlyList<WorksheetSection> Sections,
    bool IncludeSources,
    IReadOnlyList<WorksheetSourceReference> SourceReferences,
    string PackageBuildPath = "CurrentEditorSnapshot");

public sealed class WorksheetDocumentPackageService
{
    private readonly DocumentOutputBuilder _builder;
    private readonly ISourceRepresentationResolver _resolver;
    private readonly ITranscriptDocumentFormatter _transcriptFormatter;

    public WorksheetDocumentPackageService(DocumentOutputBuilder builder, ISourceRepresentationResolver resolver, ITranscriptDocumentFormatter transcriptFormatter)
    {
        _builder = builder;
        _resolver = resolver;
        _transcriptFormatter = transcriptFormatter;
    }

    public Task<DocumentOutputPackage> BuildWorksheetDocumentOutputPackageAsync(WorksheetOutputSnapshot snapshot, string audience, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(BuildWorksheetDocumentOutputPackage(snapshot, audience));
    }

    public DocumentOutputPackage BuildWorksheetDocumentOutputPackage(WorksheetOutputSnapshot snapshot, string audience)
    {
        var worksheet = snapshot.Worksheet;
        worksheet.IncludeSources = snapshot.IncludeSources;
        var package = _builder.BuildWorksheetPackage(worksheet, snapshot.Sections, audience);
        var included = snapshot.IncludeSources
            ? snapshot.SourceReferences.Where(source => source.IsIncluded).OrderBy(source => source.DisplayOrder).ToList()
            : [];

        var availability = _resolver.GetAvailableRepresentations(included.Select(source => source.SourceId).ToList());
        foreach (var source in included)
        {
            var current = availability.TryGetValue(source.SourceId, out var value) ? value : new SourceRepresentationAvailability();
            SourceExportPolicy.NormalizeExportSelection(source, current);
        }

        var resolvable = included.Where(source => source.Availability.Supports(source.RenderRepresentation)).ToList();
        var resolved = _resolver.ResolveBatch(resolvable, true);
#if DEBUG
        WriteDiagnostics(snapshot, audience, snapshot.SourceReferences, included, resolved, package);
#endif

        if (snapshot.IncludeSources)
        {
            foreach (var section in package.Sections)
            {
                section.SortOrder += 1000;
            }

            var order = 0;
            foreach (var source in resolvable)
            {
                if (!resolved.TryGetValue(source.SourceId, out var material))
                {
                    continue;
                }

                var includeSource = source.RenderRepresentation != SourceRenderRepresentation.Transcript;
                if (includeSource)
                {
                    package.Sections.Add(CreateSourceSection("Source", material.Title, material.Attribution, source.SourceId, "IncludedSource", source.RenderRepresentation.ToString(), order++, material.Attribution));
                }

                if (source.RenderRepresentation is SourceRenderRepresentation.Original or SourceRenderRepresentation.OriginalAndTranscript)
                {
                    package.Sections.Add(CreateSourceSection("SourceOriginal", "Original", "", source.SourceId, "IncludedSourceOriginal", SourceRenderRepresentation.Original.ToString(), order++, originalAssetPath: material.OriginalAssetPath));
                }

                if (source.RenderRepresentation is SourceRenderRepresentation.Transcript or SourceRenderRepresentation.OriginalAndTranscript)
                {
                    var transcript = _transcriptFormatter.Format(new TranscriptDocumentSource(material.Title, material.TranscriptText ?? string.Empty, material.IsAudio, material.TranscriptReviewState, material.IsTeacherEditedTranscript), audience);
                    package.Sections.Add(CreateSourceSection("SourceTranscript", includeSource ? "Transcript" : material.Title, transcript, source.SourceId, "IncludedSourceTranscript", SourceRenderRepresentation.Transcript.ToString(), order++));
                }
            }
        }

        package.Sections = package.Sections.OrderBy(section => section.SortOrder).ToList();
        return package;
    }

    private static DocumentOutputSection CreateSourceSection(string kind, string title, string content, string sourceId, string sourceKind, string representation, int sortOrder, string sourceAttribution = null, string originalAssetPath = null) => new()
    {
        Kind = kind,
        Title = title,
        Content = content,
        SourceId = sourceId,
        SourceKind = sourceKind,
        SourceAttribution = sourceAttribution ?? "",
        SourceRepresentation = representation,
        OriginalAssetPath = originalAssetPath,
        SortOrder = sortOrder,
        StudentVisible = true,
        TeacherVisible = true,
        DocumentationVisible = true
    };

    [Conditional("DEBUG")]
    private static void WriteDiagnostics(
        WorksheetOutputSnapshot snapshot,
        string audience,
        IReadOnlyCollection<WorksheetSourceReference> configured,
        IReadOnlyCollection<WorksheetSourceReference> included,
        IReadOnlyDictionary<string, ResolvedSourceRepresentation> resolved,
        DocumentOutputPackage package)
    {
        _ = package.Sections.Where(IsSourceSection).ToList();
        _ = included.Count(source => source.RenderRepresentation == SourceRenderRepresentation.Original);
        _ = included.Count(source => source.RenderRepresentation == SourceRenderRepresentation.Transcript);
        _ = included.Count(source => source.RenderRepresentation == SourceRenderRepresentation.OriginalAndTranscript);
    }

    public static bool IsSourceSection(DocumentOutputSection section) => section.Kind is "Source" or "SourceOriginal" or "SourceTranscript";
}
