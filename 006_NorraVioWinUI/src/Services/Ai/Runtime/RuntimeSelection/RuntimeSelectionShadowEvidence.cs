/*
 * Defines one shadow-comparison evidence record and a file store that keeps up to 50 of them as a
 * JSON array in the runtime store folder. An append reads the whole file, adds the record, drops
 * the oldest entries beyond the limit and rewrites the file. A read returns an empty list when the
 * file is missing, unreadable or malformed.
 */
using System.Text.Json;
using LocalInference.RuntimeSelection;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>Metadata-only v2 evidence.</summary>
public sealed record RuntimeSelectionShadowEvidence(
    DateTimeOffset Timestamp,
    string RuntimeSelectorVersion,
    PolicyVersions PolicyVersions,
    string HardwareFingerprint,
    string WorkloadClass,
    TaiExistingRuntimeDecision Existing,
    SelectionChoice NewCurrent,
    SelectionChoice NewOptimal,
    ShadowComparisonCategory Comparison,
    IReadOnlyList<RuntimeDeviceEvidence> DeviceMappings,
    IReadOnlyList<string> ReasonCodes,
    IReadOnlyList<string> Warnings,
    string? Error = null,
    RuntimeSelectionInputFingerprints? Inputs = null,
    RuntimeSelectionEvidenceTransition Transition = RuntimeSelectionEvidenceTransition.Initial,
    string? ResolverStatus = null,
    int FormatVersion = 2,
    string? FailureStage = null,
    string? ExceptionType = null);

public sealed class RuntimeSelectionShadowEvidenceStore : IRuntimeSelectionShadowEvidenceStore
{
    /// <summary>
    /// The trim counts by insertion order, not timestamp: with 50 stored records, appending one
    /// drops the first record in the file.
    /// </summary>
    private const int MaxRecords = 50;
    private ILocalMachineRuntimeStore _runtimeStore;
    public RuntimeSelectionShadowEvidenceStore(ILocalMachineRuntimeStore runtimeStore) => _runtimeStore = runtimeStore;
    /// <summary>
    /// The path is rebuilt from StoreFolderPath on every access.
    /// </summary>
    private string Path => System.IO.Path.Combine(_runtimeStore.StoreFolderPath, "runtime-selection-shadow-evidence-v2.json");
    public async Task AppendAsync(RuntimeSelectionShadowEvidence evidence, CancellationToken ct = default)
    {
        // Because an unreadable or malformed file reads as empty, the next append replaces its
        // contents with just the new record.
        var existing = (await ReadAsync(ct).ConfigureAwait(false)).Append(evidence).TakeLast(MaxRecords).ToArray();
        // Creates the folder first, because writing the file fails if the folder does not exist.
        Directory.CreateDirectory(_runtimeStore.StoreFolderPath);
        await File.WriteAllTextAsync(Path, JsonSerializer.Serialize(existing, JsonOptions), ct).ConfigureAwait(false);
    }
    public async Task<IReadOnlyList<RuntimeSelectionShadowEvidence>> ReadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(Path)) return Array.Empty<RuntimeSelectionShadowEvidence>();
        try { return JsonSerializer.Deserialize<RuntimeSelectionShadowEvidence[]>(await File.ReadAllBytesAsync(Path, ct).ConfigureAwait(false), JsonOptions) ?? Array.Empty<RuntimeSelectionShadowEvidence>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return Array.Empty<RuntimeSelectionShadowEvidence>(); }
    }
    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively when reading;
    /// each access builds a new options instance.
    /// </summary>
    private static JsonSerializerOptions JsonOptions => new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
