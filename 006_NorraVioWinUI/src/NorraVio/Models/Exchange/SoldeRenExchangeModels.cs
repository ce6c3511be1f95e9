/*
 * Plain data shapes for an exchange package. The mutable draft carries sections, sources and
 * provenance, the asset input carries one named binary file, and the artifact pairs a manifest
 * with Markdown content and named binary assets. The draft and asset classes use settable
 * properties. The artifact uses init-only properties, so it is fixed once built.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.Models.Exchange;

public sealed class SoldeRenExchangeDraft
{
    public string ArtifactType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool SolutionAvailable { get; set; }
    /// <summary>
    /// Both timestamps default to the moment of construction, so a new draft starts with equal
    /// created and modified values unless a caller overwrites them.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Keys match with ordinal, case-insensitive comparison, so setting a key through the indexer
    /// that differs only in case replaces the existing entry. A setter that assigns a new
    /// dictionary drops this comparer unless it supplies its own.
    /// </summary>
    public Dictionary<string, string> LanguageRoles { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string TargetGroup { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public Dictionary<string, string> SafeClassroomMetadata { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string ReviewState { get; set; } = "Draft";
    public SoldeRenExchangePrivacyState Privacy { get; set; } =
        new();
    public List<SoldeRenExchangeSectionDraft> Sections { get; set; } = [];
    public List<SoldeRenExchangeSourceDraft> Sources { get; set; } = [];
    public List<SoldeRenExchangeProvenanceEntry> Provenance { get; set; } = [];
}

public sealed class SoldeRenExchangeSectionDraft
{
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public List<string> Audiences { get; set; } = [];
    public int? Points { get; set; }
}

public sealed class SoldeRenExchangeSourceDraft
{
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string OriginUri { get; set; } = string.Empty;
    public string Attribution { get; set; } = string.Empty;
    public string License { get; set; } = string.Empty;
    public DateTimeOffset? RetrievedAtUtc { get; set; }
    public string ContentSha256 { get; set; } = string.Empty;
    public string ReviewState { get; set; } = string.Empty;
}

public sealed class SoldeRenExchangeAssetInput
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to the generic binary media type when the caller gives none.
    /// </summary>
    public string MediaType { get; set; } = "application/octet-stream";
    public byte[] Data { get; set; } = [];
}

public sealed class SoldeRenExchangeArtifact
{
    public SoldeRenExchangeManifest Manifest { get; init; } = new();
    public string ContentMarkdown { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty case-insensitive map, so file names that differ only in case address
    /// the same asset.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> Assets { get; init; } =
        new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
}
