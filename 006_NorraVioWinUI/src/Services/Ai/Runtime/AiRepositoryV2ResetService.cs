/*
 * Runs a one-time migration that moves the machine AI configuration and the model folder off
 * generation-1 managed installs while keeping manual ones. ExecuteAsync holds a semaphore for the
 * whole run. It skips all work if a completion state file already says the reset is done, and
 * otherwise initializes the configuration if needed. It then builds a plan that sorts paths into
 * manual and managed sets, saves a cleaned clone of the configuration, invalidates store
 * verification records and legacy download operations, archives legacy receipts, and deletes cache
 * folders and partial downloads. The completion file is written last, so a run that fails or is
 * cancelled earlier is repeated on the next call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class AiRepositoryV2ResetService : IAiRepositoryV2ResetService
{
    /// <summary>
    /// Shared by reading receipts, reading the state file and writing it; reads accept property
    /// names in any casing, while writes use camelCase and indentation.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Subfolders of the model root that are searched for installed.json receipts; receipts in
    /// other subfolders are left as they are.
    /// </summary>
    private static readonly string[] ReceiptCategories =
    {
        "llm", "vision", "image", "speech", "music", "video", "runtime", "profiles",
        "creative", "manifests"
    };

    private readonly IMachineAiConfigurationService _configuration;
    private readonly ILocalMachineRuntimeStore _store;
    /// <summary>
    /// Lets one ExecuteAsync run at a time on this instance; a second caller waits, then normally
    /// finds the completion file and returns WasAlreadyCompleted.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AiRepositoryV2ResetService(
        IMachineAiConfigurationService configuration,
        ILocalMachineRuntimeStore store)
    {
        _configuration = configuration;
        _store = store;
    }

    public async Task<AiRepositoryV2ResetResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits before the try, so a cancellation while waiting throws without reaching
        // the finally that releases a gate never taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Trace("start");
            // A read error here is inside the try, so an IOException becomes a failure result
            // rather than an exception.
            if (IsCompleted())
            {
                Trace("already-completed");
                return new AiRepositoryV2ResetResult { Success = true, WasAlreadyCompleted = true };
            }

            if (!_configuration.IsInitialized)
            {
                MachineAiConfigurationInitializationResult initialized =
                    await _configuration.InitializeAsync(cancellationToken);
                if (!initialized.Success)
                {
                    return Failure(initialized.Code);
                }
            }

            MachineAiConfiguration current = _configuration.Current;
            // The plan is read from the unchanged configuration; ApplyConfigurationReset edits a
            // deep clone, so Current stays intact if the save below fails.
            ResetPlan plan = BuildPlan(current);
            MachineAiConfiguration next = ApplyConfigurationReset(
                current,
                plan,
                out int bindingsInvalidated);

            // The configuration is saved before any store or file change; a failed save returns
            // with nothing else touched.
            MachineAiConfigurationSaveResult saved =
                await _configuration.UpdateAsync(next, cancellationToken);
            if (!saved.Success)
            {
                return Failure(saved.Code);
            }

            // The store receives uppercase SHA-256 hex strings of the managed full paths, not the
            // paths themselves.
            int verificationsInvalidated = _store.InvalidateVerificationsForPathHashes(
                plan.ManagedPaths.Select(HashMetadata).ToArray());
            int legacyOperationsInvalidated = _store.InvalidateLegacyDownloadOperations();

            ReceiptResetResult receiptResult = ArchiveLegacyReceipts(plan.ModelRoot);
            int cachesRemoved = RemoveLegacyCaches(plan.ModelRoot);
            int partsRemoved = RemoveLegacyPartFiles(plan.ModelRoot);

            // The steps above do not check the token, so a cancellation during them takes effect
            // here and leaves the completion file unwritten.
            cancellationToken.ThrowIfCancellationRequested();
            WriteCompletionStateLast();

            // ManualBindingsPreserved is the number of distinct manual paths in the plan, not a
            // count of bindings.
            AiRepositoryV2ResetResult result = new()
            {
                Success = true,
                LegacyCachesRemoved = cachesRemoved,
                LegacyReceiptsInvalidated = receiptResult.Archived,
                LegacyTemporaryFilesRemoved = partsRemoved,
                FilesSkippedForSafety = receiptResult.Skipped,
                ManualBindingsPreserved = plan.ManualPaths.Count,
                ManagedBindingsInvalidated = bindingsInvalidated,
                VerificationEvidenceInvalidated = verificationsInvalidated,
                DownloadOperationsInvalidated = legacyOperationsInvalidated,
                Warnings = receiptResult.Warnings
            };
            Trace("completed", result);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of becoming a failure result; the gate is still
            // released in finally.
            Trace("cancelled");
            throw;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidDataException
            or System.Text.Json.JsonException or ArgumentException or NotSupportedException)
        {
            // Only the listed exception types turn into a failure code, and only the type name is
            // traced; any other exception propagates to the caller.
            Trace("failed", ex.GetType().Name);
            return Failure("AiRepositoryV2Reset.Failed");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sorts each settings path by its source and each installation by its Managed flag. A legacy
    /// managed install goes to managed, an unmanaged install goes to manual, and a managed
    /// generation-2 install goes to neither set. Both sets hold full paths compared without case.
    /// </summary>
    private static ResetPlan BuildPlan(MachineAiConfiguration configuration)
    {
        LlamaCppSettings settings = configuration.LlamaCppSettings;
        HashSet<string> manual = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> managed = new(StringComparer.OrdinalIgnoreCase);

        AddBySource(settings.ExecutablePath, settings.ExecutablePathSource, manual, managed);
        AddBySource(settings.LightModelPath, settings.LightModelPathSource, manual, managed);
        AddBySource(settings.DefaultModelPath, settings.DefaultModelPathSource, manual, managed);
        AddBySource(settings.PerformanceModelPath, settings.PerformanceModelPathSource, manual, managed);
        AddBySource(settings.VisionModelPath, settings.VisionModelPathSource, manual, managed);
        AddBySource(settings.MmprojPath, settings.MmprojPathSource, manual, managed);
        AddBySource(settings.WhisperExecutablePath, settings.WhisperExecutablePathSource, manual, managed);
        AddBySource(settings.WhisperModelPath, settings.WhisperModelPathSource, manual, managed);

        foreach (MachineAiModelInstallation installation in configuration.ModelInstallations)
        {
            if (installation.Managed && installation.RepositoryGeneration != 2)
            {
                AddPath(installation.LocalPath, managed);
                AddPath(installation.ProjectorPath, managed);
            }
            else if (!installation.Managed)
            {
                AddPath(installation.LocalPath, manual);
                AddPath(installation.ProjectorPath, manual);
            }
        }

        // Runtime paths follow the mode: Manual puts them in the manual set, and any other mode
        // puts them in the managed set.
        if (configuration.Runtime.Mode == MachineAiRuntimeMode.Manual)
        {
            AddPath(configuration.Runtime.ConfiguredRuntimePath, manual);
            AddPath(configuration.Runtime.EffectiveRuntimePath, manual);
        }
        else
        {
            AddPath(configuration.Runtime.ConfiguredRuntimePath, managed);
            AddPath(configuration.Runtime.EffectiveRuntimePath, managed);
        }
        // The running runtime path is added as manual in every mode, so the same path can end up
        // in both sets.
        AddPath(configuration.Runtime.RunningRuntimePath, manual);

        // An empty or invalid ModelFolder makes GetFullPath throw ArgumentException, which
        // ExecuteAsync reports as a failure before anything is saved.
        string modelRoot = Path.GetFullPath(settings.ModelFolder);
        HashSet<string> managedBeforeVerification = managed;
        // Blank asset ids are dropped so that bindings with an empty ModelAssetId are not matched
        // as affected.
        HashSet<string> managedAssetIds = configuration.ModelInstallations
            .Where(model => model.Managed && model.RepositoryGeneration != 2)
            .Select(model => model.AssetId)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty id means no runtime is being reset; ApplyConfigurationReset then matches no
        // binding by runtime.
        string managedRuntimeId = configuration.Runtime.Mode == MachineAiRuntimeMode.Managed &&
                                  configuration.Runtime.RepositoryGeneration != 2
            ? configuration.Runtime.RuntimeId
            : "";
        // True if the runtime or any install is generation 2, or any execution profile binding
        // exists; only when false are inherited settings paths cleared.
        bool hasGeneration2State =
            configuration.Runtime.RepositoryGeneration == 2 ||
            configuration.ModelInstallations.Any(model => model.RepositoryGeneration == 2) ||
            configuration.ExecutionProfileBindings.Count > 0;

        return new ResetPlan(
            modelRoot,
            manual,
            managedBeforeVerification,
            managedAssetIds,
            managedRuntimeId,
            hasGeneration2State);
    }

    /// <summary>
    /// Drops legacy managed installs and marks bindings that point at a dropped asset id or the
    /// legacy runtime as Broken. Each such binding is counted once, even if both its model and
    /// runtime are cleared. For example, two affected bindings plus a reset legacy runtime give
    /// bindingsInvalidated = 3.
    /// </summary>
    private static MachineAiConfiguration ApplyConfigurationReset(
        MachineAiConfiguration configuration,
        ResetPlan plan,
        out int bindingsInvalidated)
    {
        bindingsInvalidated = 0;
        MachineAiConfiguration next = configuration.DeepClone();
        // Computed before the filter below, because the filter removes exactly these installs.
        bool hadLegacyInstallations = next.ModelInstallations.Any(model =>
            model.Managed && model.RepositoryGeneration != 2);

        next.ModelInstallations = next.ModelInstallations
            .Where(model => !model.Managed || model.RepositoryGeneration == 2)
            .ToList();

        foreach (MachineAiCapabilityBinding binding in next.CapabilityBindings)
        {
            bool modelAffected = plan.ManagedAssetIds.Contains(binding.ModelAssetId);
            // Without the blank check, an empty ManagedRuntimeId would match every binding whose
            // RuntimeId is also empty.
            bool runtimeAffected = !string.IsNullOrWhiteSpace(plan.ManagedRuntimeId) &&
                                   string.Equals(binding.RuntimeId, plan.ManagedRuntimeId, StringComparison.OrdinalIgnoreCase);
            if (!modelAffected && !runtimeAffected)
            {
                continue;
            }

            if (modelAffected)
            {
                binding.ModelAssetId = "";
            }
            if (runtimeAffected)
            {
                binding.RuntimeId = "";
            }
            binding.State = MachineAiComponentState.Broken;
            binding.LastSuccessfulHealthCheckUtc = null;
            bindingsInvalidated++;
        }

        // The runtime is reset only in Managed mode, at a generation other than 2, and when it
        // still has an id or a configured path; the reset adds one to bindingsInvalidated.
        bool ownedRuntimeRemoved = next.Runtime.Mode == MachineAiRuntimeMode.Managed &&
                                   next.Runtime.RepositoryGeneration != 2 &&
                                   (!string.IsNullOrWhiteSpace(next.Runtime.RuntimeId) ||
                                    !string.IsNullOrWhiteSpace(next.Runtime.ConfiguredRuntimePath));
        if (ownedRuntimeRemoved)
        {
            next.Runtime.RuntimeId = "";
            next.Runtime.Version = "";
            next.Runtime.ConfiguredRuntimePath = "";
            next.Runtime.EffectiveRuntimePath = "";
            next.Runtime.InstallSource = "LegacyV1";
            next.Runtime.Sha256 = "";
            next.Runtime.IntegrityStatus = "LegacyV1Invalidated";
            next.Runtime.LastValidatedAtUtc = null;
            next.Runtime.LastSuccessfulHealthCheckUtc = null;
            next.Runtime.State = MachineAiComponentState.NotConfigured;
            next.Runtime.LastErrorCategory = "NeedsV2Reinstall";
            next.Runtime.LastError = "The former managed installation is not a V2 installation.";
            bindingsInvalidated++;
        }

        if (!plan.HasGeneration2State)
        {
            ClearInheritedPaths(next.LlamaCppSettings);
        }

        // SetupCompletedAtUtc is cleared only when something was dropped or invalidated; the
        // catalog fields below are reset on every run.
        if (hadLegacyInstallations || bindingsInvalidated > 0)
        {
            next.SetupCompletedAtUtc = null;
        }
        next.LastCatalogCheckAtUtc = null;
        next.CatalogSource = "RepositoryV2Reset";
        next.CatalogManifestId = "";
        return next;
    }

    /// <summary>
    /// Empties only the settings paths whose source is InheritedFromStandardFolder; manual
    /// overrides and paths with any other source are kept. These are the same eight fields
    /// BuildPlan reads.
    /// </summary>
    private static void ClearInheritedPaths(LlamaCppSettings settings)
    {
        if (settings.ExecutablePathSource == LocalPathSource.InheritedFromStandardFolder)
        {
            settings.ExecutablePath = "";
            settings.ExecutablePathSource = LocalPathSource.Empty;
        }
        if (settings.LightModelPathSource == LocalPathSource.InheritedFromStandardFolder)
        {
            settings.LightModelPath = "";
            settings.LightModelPathSource = LocalPathSource.Empty;
        }
        if (settings.DefaultModelPathSource == LocalPathSource.InheritedFromStandardFolder)
        {
            settings.DefaultModelPath = "";
            settings.DefaultModelPathSource = LocalPathSource.Empty;
        }
        if (settings.PerformanceModelPathSource == LocalPathSource.InheritedFromStandardFolder)
        {
            settings.PerformanceModelPath = "";
            settings.PerformanceModelPathSource = LocalPathSource.Empty;
        }
        if (settings.VisionModelPathSource == LocalPathSource.InheritedFromStandardFolder)
        {
            settings.VisionModelPath = "";
            settings.VisionModelPathSource = LocalPathSource.Empty;
        }
        if (settings.MmprojPathSource == LocalPathSource.InheritedFromStandardFolder)
        {
            settings.MmprojPath = "";
            settings.MmprojPathSource = LocalPathSource.Empty;
        }
        if (settings.WhisperExecutablePathSource == LocalPathSource.InheritedFromStandardFolder)
        {
            settings.WhisperExecutablePath = "";
            settings.WhisperExecutablePathSource = LocalPathSource.Empty;
        }
        if (settings.WhisperModelPathSource == LocalPathSource.InheritedFromStandardFolder)
        {
            settings.WhisperModelPath = "";
            settings.WhisperModelPathSource = LocalPathSource.Empty;
        }
    }

    /// <summary>
    /// Renames each legacy installed.json to installed.legacy-v1.json in the same folder. Null,
    /// manual and generation-2 receipts are left in place and counted in neither total. A per-file
    /// error counts as skipped, adds a warning and moves on to the next file. For example, one
    /// manual, one generation-2 and one legacy receipt give Archived 1 and Skipped 0.
    /// </summary>
    private static ReceiptResetResult ArchiveLegacyReceipts(string modelRoot)
    {
        int archived = 0;
        int skipped = 0;
        List<string> warnings = new();
        foreach (string category in ReceiptCategories)
        {
            string categoryRoot = Path.Combine(modelRoot, category);
            if (!Directory.Exists(categoryRoot))
            {
                continue;
            }

            // ToArray finishes the listing before any rename happens.
            foreach (string receiptFile in Directory.EnumerateFiles(
                         categoryRoot,
                         "installed.json",
                         SearchOption.AllDirectories).ToArray())
            {
                try
                {
                    // A file whose full path falls outside the category folder is counted as
                    // skipped and not read.
                    if (!IsSameOrInside(receiptFile, categoryRoot))
                    {
                        skipped++;
                        continue;
                    }
                    AiInstalledPackageReceipt? receipt = JsonSerializer.Deserialize<AiInstalledPackageReceipt>(
                        File.ReadAllText(receiptFile),
                        JsonOptions);
                    // A file holding the JSON literal null deserializes to null and is left
                    // untouched.
                    if (receipt is null || IsManual(receipt) || receipt.RepositoryGeneration == 2)
                    {
                        continue;
                    }

                    string archiveFile = Path.Combine(Path.GetDirectoryName(receiptFile)!, "installed.legacy-v1.json");
                    // overwrite: true lets a repeated run replace an archive left by an earlier
                    // run.
                    File.Move(receiptFile, archiveFile, overwrite: true);
                    archived++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                               JsonException or ArgumentException or NotSupportedException)
                {
                    skipped++;
                    warnings.Add("A legacy receipt was preserved because it could not be archived safely.");
                }
            }
        }
        return new ReceiptResetResult(archived, skipped, warnings);
    }

    /// <summary>
    /// Deletes the store's manifest-cache and the model root's catalog-cache folders, when present.
    /// A failed containment check throws InvalidDataException, which stops the remaining deletes
    /// and makes ExecuteAsync return a failure before the completion file is written.
    /// </summary>
    private int RemoveLegacyCaches(string modelRoot)
    {
        int removed = 0;
        (string Path, string Parent)[] cacheTargets =
        {
            (Path.Combine(_store.StoreFolderPath, "manifest-cache"), _store.StoreFolderPath),
            (Path.Combine(modelRoot, "catalog-cache"), modelRoot)
        };
        foreach ((string path, string parent) in cacheTargets)
        {
            if (!Directory.Exists(path))
            {
                continue;
            }
            if (!IsSameOrInside(path, parent))
            {
                throw new InvalidDataException("Unsafe cache path.");
            }
            Directory.Delete(path, recursive: true);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// Deletes every *.part file under the downloads folder, recursively. Files whose full path is
    /// outside that folder are skipped without being counted. A delete error propagates to
    /// ExecuteAsync.
    /// </summary>
    private static int RemoveLegacyPartFiles(string modelRoot)
    {
        string downloads = Path.Combine(modelRoot, "downloads");
        if (!Directory.Exists(downloads))
        {
            return 0;
        }

        int removed = 0;
        foreach (string file in Directory.EnumerateFiles(downloads, "*.part", SearchOption.AllDirectories)
                     .ToArray())
        {
            if (!IsSameOrInside(file, downloads))
            {
                continue;
            }
            File.Delete(file);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// True only for a state file with generation 2, the exact repository id compared ordinally,
    /// and the completed flag set. A missing file or malformed JSON returns false, so the reset
    /// runs again.
    /// </summary>
    private bool IsCompleted()
    {
        if (!File.Exists(StatePath))
        {
            return false;
        }
        try
        {
            AiRepositoryState? state = JsonSerializer.Deserialize<AiRepositoryState>(
                File.ReadAllText(StatePath),
                JsonOptions);
            return state is not null &&
                   state.RepositoryGeneration == 2 &&
                   string.Equals(state.RepositoryId, "norravio-model-repository", StringComparison.Ordinal) &&
                   state.AiRepositoryV2ResetCompleted;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Written through a temporary file that is then moved over the state path, so the file is
    /// replaced by a single rename rather than written in place. The text is UTF-8 without a
    /// byte-order mark. ResetMarker and CompletedAtUtc are written but IsCompleted does not read
    /// them.
    /// </summary>
    private void WriteCompletionStateLast()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        AiRepositoryState state = new()
        {
            RepositoryGeneration = 2,
            RepositoryId = "norravio-model-repository",
            AiRepositoryV2ResetCompleted = true,
            ResetMarker = "aiRepositoryV2ResetCompleted",
            CompletedAtUtc = DateTimeOffset.UtcNow
        };
        // The GUID suffix gives each write its own temporary name, so two writes cannot share one.
        string temp = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, JsonOptions), new UTF8Encoding(false));
        File.Move(temp, StatePath, overwrite: true);
    }

    /// <summary>
    /// Resolves to AiRepository, then v2, then repository-state.json under the store folder; the
    /// Replace swaps '/' for the platform's separator.
    /// </summary>
    private string StatePath => Path.Combine(
        _store.StoreFolderPath,
        "AiRepository/v2".Replace('/', Path.DirectorySeparatorChar),
        "repository-state.json");

    /// <summary>
    /// ManualOverride paths go to the manual set and InheritedFromStandardFolder paths to the
    /// managed set; every other source is ignored.
    /// </summary>
    private static void AddBySource(
        string path,
        LocalPathSource source,
        HashSet<string> manualPaths,
        HashSet<string> managedPaths)
    {
        if (source == LocalPathSource.ManualOverride)
        {
            AddPath(path, manualPaths);
            return;
        }
        if (source == LocalPathSource.InheritedFromStandardFolder)
        {
            AddPath(path, managedPaths);
        }
    }

    /// <summary>
    /// Blank paths are skipped, and paths that GetFullPath rejects are dropped silently instead of
    /// failing the plan.
    /// </summary>
    private static void AddPath(string path, HashSet<string> paths)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            paths.Add(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }
    }

    /// <summary>
    /// A receipt counts as manual when its Status or its Channel says so, ignoring case.
    /// </summary>
    private static bool IsManual(AiInstalledPackageReceipt receipt)
    {
        return string.Equals(receipt.Status, "Manual", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(receipt.Channel, "manual", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Equal paths count as inside. For other paths, both sides get a trailing separator before the
    /// prefix test, so C:\models\llm2\ does not match C:\models\llm\. A path that cannot be
    /// resolved returns false, and callers treat it as outside.
    /// </summary>
    private static bool IsSameOrInside(string child, string parent)
    {
        try
        {
            string childPath = Path.GetFullPath(child);
            string parentPath = Path.GetFullPath(parent);
            return string.Equals(childPath, parentPath, StringComparison.OrdinalIgnoreCase) ||
                   EnsureTrailingSeparator(childPath).StartsWith(EnsureTrailingSeparator(parentPath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any ending separator is trimmed before exactly one is added, so C:\a and C:\a\ both become
    /// C:\a\.
    /// </summary>
    private static string EnsureTrailingSeparator(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// A null value is hashed as the empty string; the result is 64 uppercase hex characters.
    /// </summary>
    private static string HashMetadata(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? "")));
    }

    private static AiRepositoryV2ResetResult Failure(string code)
    {
        return new AiRepositoryV2ResetResult { Success = false, Errors = [code] };
    }

    /// <summary>
    /// A result value is reduced to its counts, and any other value is reduced to its ToString
    /// text, or empty for null. The pathsLogged and contentLogged flags are fixed text in the
    /// message.
    /// </summary>
    private static void Trace(string stage, object? value = null)
    {
        string detail = value switch
        {
            AiRepositoryV2ResetResult result =>
                $"caches={result.LegacyCachesRemoved},receipts={result.LegacyReceiptsInvalidated},temp={result.LegacyTemporaryFilesRemoved},skipped={result.FilesSkippedForSafety},manual={result.ManualBindingsPreserved},managed={result.ManagedBindingsInvalidated},evidence={result.VerificationEvidenceInvalidated}",
            _ => value?.ToString() ?? ""
        };
        System.Diagnostics.Trace.TraceInformation(
            "AiRepositoryV2Reset Stage={0}; Detail={1}; pathsLogged=false; contentLogged=false",
            stage,
            detail);
    }

    /// <summary>
    /// ModelRoot is a full path; the two path sets compare without case and contain only non-blank
    /// full paths.
    /// </summary>
    private sealed record ResetPlan(
        string ModelRoot,
        HashSet<string> ManualPaths,
        HashSet<string> ManagedPaths,
        HashSet<string> ManagedAssetIds,
        string ManagedRuntimeId,
        bool HasGeneration2State);

    private sealed record ReceiptResetResult(
        int Archived,
        int Skipped,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// Shape of the completion state file; JsonOptions gives its properties camelCase names.
    /// </summary>
    private sealed record AiRepositoryState
    {
        public int RepositoryGeneration { get; init; }
        public string RepositoryId { get; init; } = "";
        public bool AiRepositoryV2ResetCompleted { get; init; }
        public string ResetMarker { get; init; } = "";
        public DateTimeOffset CompletedAtUtc { get; init; }
    }
}
