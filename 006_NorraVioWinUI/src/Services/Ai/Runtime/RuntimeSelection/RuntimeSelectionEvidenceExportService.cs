/*
 * Builds JSON evidence files about runtime selection and writes them into the local runtime store
 * folder, returning the written path. A package-coverage audit can be exported alone. A full
 * export combines that audit with stored Shadow observations, their analysis, the latest device
 * mappings and authority readiness. ExportCurrentAsync adds a gate that refuses to export unless
 * the caller's current observation succeeded.
 */
using System.Text.Json;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// Shape of the full evidence document; FormatVersion is always written as 2 by ExportAsync.
/// </summary>
public sealed record RuntimeSelectionEvidenceExportV2(
    int FormatVersion,
    DateTimeOffset ExportedAtUtc,
    RuntimeSelectionPackageCoverageSnapshot PackageCoverage,
    IReadOnlyList<RuntimeDeviceEvidence> DeviceReconciliation,
    IReadOnlyList<RuntimeSelectionShadowEvidence> ShadowObservations,
    RuntimeSelectionEvidenceAnalysis Analysis,
    RuntimeSelectionAuthorityReadiness Readiness);

public sealed class RuntimeSelectionEvidenceExportService
{
    private RuntimeSelectionPackageCoverageAuditor coverageAuditor;
    private IRuntimeSelectionShadowEvidenceStore evidenceStore;
    private RuntimeSelectionDiagnosticsService diagnostics;
    private ILocalMachineRuntimeStore runtimeStore;

    public RuntimeSelectionEvidenceExportService(
        RuntimeSelectionPackageCoverageAuditor coverageAuditor,
        IRuntimeSelectionShadowEvidenceStore evidenceStore,
        RuntimeSelectionDiagnosticsService diagnostics,
        ILocalMachineRuntimeStore runtimeStore)
    {
        this.coverageAuditor = coverageAuditor;
        this.evidenceStore = evidenceStore;
        this.diagnostics = diagnostics;
        this.runtimeStore = runtimeStore;
    }

    public async Task<string> ExportPackageAuditAsync(
        string fileName = "runtime-selection-package-audit.json",
        CancellationToken ct = default)
    {
        RuntimeSelectionPackageCoverageSnapshot snapshot = await coverageAuditor.AuditAsync(ct)
            .ConfigureAwait(false);

        // The folder is created first so the write succeeds on a fresh machine; an existing file
        // with the same name is overwritten.
        Directory.CreateDirectory(runtimeStore.StoreFolderPath);
        string path = Path.Combine(runtimeStore.StoreFolderPath, fileName);

        string json = JsonSerializer.Serialize(
            snapshot,
            new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                WriteIndented = true
            });

        await File.WriteAllTextAsync(path, json, ct).ConfigureAwait(false);
        return path;
    }

    public Task<string> ExportCurrentAsync(
        RuntimeSelectionShadowObservationResult currentObservation,
        string fileName = "runtime-selection-evidence-v2.json",
        CancellationToken ct = default)
    {
        // Only the Success flag of the passed observation is checked; its contents are not put
        // into the export, which reads observations from the evidence store instead.
        EnsureCurrentObservationSucceeded(currentObservation);

        return ExportAsync(fileName, ct);
    }

    public static void EnsureCurrentObservationSucceeded(
        RuntimeSelectionShadowObservationResult currentObservation)
    {
        if (!currentObservation.Success)
        {
            throw new InvalidOperationException(
                "A successful current Shadow observation is required before exporting RuntimeSelection evidence.");
        }
    }

    public async Task<string> ExportAsync(
        string fileName = "runtime-selection-evidence-v2.json",
        CancellationToken ct = default)
    {
        RuntimeSelectionPackageCoverageSnapshot coverage = await coverageAuditor.AuditAsync(ct)
            .ConfigureAwait(false);

        // Every stored observation is read and the analysis covers all of them, even though the
        // document keeps only a tail of the list.
        IReadOnlyList<RuntimeSelectionShadowEvidence> observations = await evidenceStore
            .ReadAsync(ct)
            .ConfigureAwait(false);

        RuntimeSelectionEvidenceAnalysis analysis = RuntimeSelectionEvidenceAnalyzer
            .Analyze(observations);

        // If the store is empty, latest is null and the device reconciliation falls back to an
        // empty array. With equal timestamps, the stable sort picks the earliest-stored one.
        RuntimeSelectionShadowEvidence? latest = observations
            .OrderByDescending(x => x.Timestamp)
            .FirstOrDefault();

        // Readiness is computed from the same coverage snapshot written into the document, so both
        // sections describe one audit.
        RuntimeSelectionAuthorityReadiness readiness = await diagnostics.GetAuthorityReadinessAsync(
                coverage,
                ct)
            .ConfigureAwait(false);

        var export = new RuntimeSelectionEvidenceExportV2(
            FormatVersion: 2,
            ExportedAtUtc: DateTimeOffset.UtcNow,
            PackageCoverage: coverage,
            DeviceReconciliation: latest?.DeviceMappings ?? Array.Empty<RuntimeDeviceEvidence>(),
            ShadowObservations: observations.TakeLast(50).ToArray(),
            Analysis: analysis,
            Readiness: readiness);

        Directory.CreateDirectory(runtimeStore.StoreFolderPath);
        string path = Path.Combine(runtimeStore.StoreFolderPath, fileName);

        // Web defaults give camelCase property names, and indentation keeps the file readable.
        string json = JsonSerializer.Serialize(
            export,
            new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                WriteIndented = true
            });

        await File.WriteAllTextAsync(path, json, ct).ConfigureAwait(false);
        return path;
    }
}
