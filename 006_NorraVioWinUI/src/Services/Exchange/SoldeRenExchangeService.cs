/*
 * Builds exchange artifacts from a draft or a document-output package and moves them in and out of
 * two file forms chosen by extension: Markdown with an embedded JSON manifest, or a ZIP package
 * with assets. CreateArtifact renders the sections to Markdown and records a SHA-256 per asset in
 * the manifest. The import methods rebuild an artifact only when the manifest parses with format
 * version 1 and every asset matches its listed hash; otherwise they return the collected errors.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraVio.Models.DocumentOutput;
using NorraVio.Models.Exchange;

namespace NorraVio.WinUI.Services.Exchange;

/// <summary>
/// The Markdown form starts with the manifest as JSON inside an HTML comment, followed by the
/// content; it carries no assets. The package is a ZIP holding manifest.json, content.md and the
/// assets under assets/. Imports check the manifest, asset names and asset hashes and refuse
/// anything they cannot account for.
/// </summary>
public sealed class SoldeRenExchangeService : ISoldeRenExchangeService
{
    private const string ManifestStart = "<!-- norravio-exchange-manifest";
    private const string ManifestEnd = "-->";
    private const string ManifestEntry = "manifest.json";
    private const string ContentEntry = "content.md";
    private const string AssetFolder = "assets/";
    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes per ZIP entry. The limit is checked against the declared
    /// length and again after reading, because the declared length comes from the archive itself.
    /// </summary>
    private const long MaximumEntryBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, for both export and
    /// import.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public SoldeRenExchangeArtifact CreateArtifact(
        SoldeRenExchangeDraft draft,
        IReadOnlyList<SoldeRenExchangeAssetInput>? assets = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var content = new StringBuilder();
        // Example: the title "Fractions" with a section "Warm-up" gives "# Fractions", a blank
        // line, "## Warm-up", a blank line, the trimmed section content and a blank line.
        content.Append("# ").AppendLine(draft.Title).AppendLine();
        foreach (var section in draft.Sections.OrderBy(section => section.SortOrder))
        {
            content.Append("## ").AppendLine(section.Title).AppendLine();
            content.AppendLine(section.Content.TrimEnd()).AppendLine();
        }

        // Asset names are case-insensitive, so "A.png" and "a.png" collide. The later data wins
        // but stays keyed under the first spelling.
        var assetData = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets ?? [])
        {
            var name = SafeAssetName(asset.FileName) ?? throw new ArgumentException($"The asset name '{asset.FileName}' is not allowed.", nameof(assets));
            assetData[name] = asset.Data;
        }

        var manifest = new SoldeRenExchangeManifest
        {
            ArtifactType = draft.ArtifactType,
            Title = draft.Title,
            Subject = draft.Subject,
            TargetGroup = draft.TargetGroup,
            ReviewState = draft.ReviewState,
            SolutionAvailable = draft.SolutionAvailable,
            CreatedAtUtc = draft.CreatedAtUtc,
            ModifiedAtUtc = draft.ModifiedAtUtc,
            LanguageRoles = new(draft.LanguageRoles, StringComparer.OrdinalIgnoreCase),
            SafeClassroomMetadata = new(draft.SafeClassroomMetadata, StringComparer.OrdinalIgnoreCase),
            Privacy = draft.Privacy,
            Sources = [.. draft.Sources],
            Provenance = [.. draft.Provenance],
            AssetSha256 = assetData.ToDictionary(pair => pair.Key, pair => Sha256(pair.Value), StringComparer.OrdinalIgnoreCase)
        };
        // After trailing whitespace is trimmed, the content always ends with exactly one newline.
        return new SoldeRenExchangeArtifact { Manifest = manifest, ContentMarkdown = content.ToString().TrimEnd() + Environment.NewLine, Assets = assetData };
    }

    public SoldeRenExchangeArtifact CreateFromDocumentOutput(
        DocumentOutputPackage package,
        SoldeRenExchangeDraft? metadata = null,
        IReadOnlyList<SoldeRenExchangeAssetInput>? assets = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        var draft = metadata ?? new SoldeRenExchangeDraft();
        // Draft values win when they are set, and blank ones fall back to the package. The passed
        // metadata draft is changed in place.
        draft.ArtifactType = string.IsNullOrWhiteSpace(draft.ArtifactType) ? package.Kind : draft.ArtifactType;
        draft.Title = string.IsNullOrWhiteSpace(draft.Title) ? package.Title : draft.Title;
        draft.Subject = string.IsNullOrWhiteSpace(draft.Subject) ? package.Subject ?? string.Empty : draft.Subject;
        draft.TargetGroup = string.IsNullOrWhiteSpace(draft.TargetGroup) ? package.GradeLevel ?? string.Empty : draft.TargetGroup;
        // Solutions count as available if either the draft or the package says so.
        draft.SolutionAvailable |= package.SolutionsIncluded;
        draft.Sections = package.Sections.Select(section => new SoldeRenExchangeSectionDraft
        {
            Kind = section.Kind,
            Title = section.Title,
            Content = section.Content,
            SortOrder = section.SortOrder,
            Points = section.Points,
            Audiences = [.. new[] { section.StudentVisible ? "Student" : null, section.TeacherVisible ? "Teacher" : null }.OfType<string>()]
        }).ToList();
        return CreateArtifact(draft, assets);
    }

    public string ExportMarkdown(SoldeRenExchangeArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // The layout is the start marker line, the indented manifest JSON, the closing marker, a
        // blank line and then the content. ImportMarkdown reads back exactly this shape.
        return $"{ManifestStart}{Environment.NewLine}{JsonSerializer.Serialize(artifact.Manifest, JsonOptions)}{Environment.NewLine}{ManifestEnd}{Environment.NewLine}{Environment.NewLine}{artifact.ContentMarkdown}";
    }

    public byte[] ExportPackage(SoldeRenExchangeArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray so its central directory gets written. leaveOpen
        // keeps the memory stream usable for that call.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteEntry(zip, ManifestEntry, JsonSerializer.SerializeToUtf8Bytes(artifact.Manifest, JsonOptions));
            WriteEntry(zip, ContentEntry, Encoding.UTF8.GetBytes(artifact.ContentMarkdown));
            foreach (var (name, data) in artifact.Assets)
            {
                WriteEntry(zip, AssetFolder + name, data);
            }
        }

        return stream.ToArray();
    }

    public SoldeRenExchangeImportResult ImportMarkdown(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown) || !markdown.TrimStart().StartsWith(ManifestStart, StringComparison.Ordinal))
        {
            return Refused("The Markdown file has no NorraVio exchange manifest.");
        }

        var text = markdown.TrimStart();
        // The manifest ends at the first "-->" after the start marker.
        var end = text.IndexOf(ManifestEnd, ManifestStart.Length, StringComparison.Ordinal);
        if (end < 0)
        {
            return Refused("The exchange manifest is not closed.");
        }

        // Only the text between the marker and its end is parsed. The line breaks around the JSON
        // are just whitespace to the parser.
        var manifest = ReadManifest(Encoding.UTF8.GetBytes(text[ManifestStart.Length..end]), out var error);
        if (manifest is null)
        {
            return Refused(error);
        }

        // A Markdown file cannot carry assets, so a manifest that lists any asset hash is refused.
        if (manifest.AssetSha256.Count > 0)
        {
            return Refused("The Markdown file names assets that only a package can carry.");
        }

        // Leading line breaks are dropped, so the blank line that ExportMarkdown adds does not
        // reappear in the content.
        var content = text[(end + ManifestEnd.Length)..].TrimStart('\r', '\n');
        return new(true, new SoldeRenExchangeArtifact { Manifest = manifest, ContentMarkdown = content }, []);
    }

    public SoldeRenExchangeImportResult ImportPackage(Stream packageStream)
    {
        ArgumentNullException.ThrowIfNull(packageStream);
        try
        {
            using var zip = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);
            var errors = new List<string>();
            SoldeRenExchangeManifest? manifest = null;
            string? content = null;
            var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Folder entries, whose names end in "/", are skipped. Every other entry must be the
            // manifest, the content or an asset with a safe name.
            foreach (var entry in zip.Entries.Where(entry => !entry.FullName.EndsWith('/')))
            {
                // Length is the declared uncompressed size. An oversized entry refuses the whole
                // package at once instead of being added to the collected errors.
                if (entry.Length > MaximumEntryBytes)
                {
                    return Refused($"The package entry '{entry.FullName}' is too large.");
                }

                var data = ReadEntry(entry);
                if (entry.FullName == ManifestEntry)
                {
                    manifest = ReadManifest(data, out var manifestError);
                    if (manifest is null) errors.Add(manifestError);
                }
                else if (entry.FullName == ContentEntry)
                {
                    content = Encoding.UTF8.GetString(data);
                }
                else if (entry.FullName.StartsWith(AssetFolder, StringComparison.Ordinal) && SafeAssetName(entry.FullName[AssetFolder.Length..]) is { } name)
                {
                    // Asset keys are case-insensitive. A nested path such as assets/sub/x.png
                    // fails SafeAssetName and ends up as an unexpected entry.
                    assets[name] = data;
                }
                else
                {
                    errors.Add($"The package contains an unexpected entry '{entry.FullName}'.");
                }
            }

            // This error is added only when no earlier error exists; a manifest that failed to
            // parse has already reported its own reason.
            if (manifest is null && errors.Count == 0) errors.Add("The package has no manifest.");
            if (content is null) errors.Add("The package has no content.");
            if (manifest is not null)
            {
                // Each listed asset must be present and have an equal hash, compared
                // case-insensitively as hex text.
                errors.AddRange(manifest.AssetSha256
                    .Where(pair => !assets.TryGetValue(pair.Key, out var data) || !string.Equals(Sha256(data), pair.Value, StringComparison.OrdinalIgnoreCase))
                    .Select(pair => $"The asset '{pair.Key}' is missing or was changed."));
                // Assets in the ZIP that the manifest does not list are refused as well, so the
                // asset set must match the manifest exactly.
                errors.AddRange(assets.Keys.Where(name => !manifest.AssetSha256.ContainsKey(name)).Select(name => $"The asset '{name}' is not listed in the manifest."));
            }

            return errors.Count > 0
                ? new(false, null, errors)
                : new(true, new SoldeRenExchangeArtifact { Manifest = manifest!, ContentMarkdown = content!, Assets = assets }, []);
        }
        catch (InvalidDataException)
        {
            // ZipArchive raises this for a damaged archive, and ReadEntry raises it for an entry
            // that grows past the limit while it is read.
            return Refused("The file is not a valid NorraVio exchange package.");
        }
    }

    public async Task ExportFileAsync(SoldeRenExchangeArtifact artifact, string targetPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        // An extension of .md or .markdown selects the Markdown form, which writes no assets.
        // Every other path gets the ZIP package.
        if (IsMarkdownPath(targetPath))
        {
            await File.WriteAllTextAsync(targetPath, ExportMarkdown(artifact), Encoding.UTF8, cancellationToken);
            return;
        }

        await File.WriteAllBytesAsync(targetPath, ExportPackage(artifact), cancellationToken);
    }

    public async Task<SoldeRenExchangeImportResult> ImportFileAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        // A blank or missing path gives a refusal instead of an exception.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return Refused("The exchange file could not be found.");
        }

        if (IsMarkdownPath(sourcePath))
        {
            return ImportMarkdown(await File.ReadAllTextAsync(sourcePath, cancellationToken));
        }

        await using var stream = File.OpenRead(sourcePath);
        return ImportPackage(stream);
    }

    private static bool IsMarkdownPath(string path) =>
        Path.GetExtension(path).Equals(".md", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(path).Equals(".markdown", StringComparison.OrdinalIgnoreCase);

    private static SoldeRenExchangeManifest? ReadManifest(byte[] json, out string error)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<SoldeRenExchangeManifest>(json, JsonOptions);
            // Only format version 1 is accepted. A JSON null literal gives a null manifest and the
            // empty-manifest error.
            error = manifest is null ? "The exchange manifest is empty." : manifest.FormatVersion != 1 ? $"Exchange format version {manifest.FormatVersion} is not supported." : string.Empty;
            return error.Length == 0 ? manifest : null;
        }
        catch (JsonException)
        {
            error = "The exchange manifest is not valid JSON.";
            return null;
        }
    }

    /// <summary>
    /// Only a plain file name is allowed: no folders, no rooted paths and no "." or "..".
    /// </summary>
    private static string? SafeAssetName(string? name) =>
        string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(['/', '\\', ':']) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            ? null
            : name;

    private static void WriteEntry(ZipArchive zip, string name, byte[] data)
    {
        // Disposing the entry stream completes the entry before the next CreateEntry call, because
        // create mode allows only one open entry at a time.
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(data);
    }

    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        using var input = entry.Open();
        using var output = new MemoryStream();
        input.CopyTo(output);
        // The actual decompressed size is checked too, once the whole entry has been read into
        // memory.
        return output.Length > MaximumEntryBytes ? throw new InvalidDataException() : output.ToArray();
    }

    /// <summary>
    /// Lowercase hex text of the SHA-256 digest, 64 characters long.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static SoldeRenExchangeImportResult Refused(string error) => new(false, null, [error]);
}
