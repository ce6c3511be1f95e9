/*
 * A per-machine store, held at StoreFolderPath and StorePath, for the machine AI configuration,
 * runtime verification records, device health, hardware benchmarks and download operations.
 * IsAvailable reports whether the store can be used. Every verification lookup keys on machine
 * key, runtime kind and task modality. It then matches one of three further keys: a configuration
 * fingerprint, a settings fingerprint, or the executable and model path hashes.
 */
using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ILocalMachineRuntimeStore
{
    string StoreFolderPath { get; }
    string StorePath { get; }
    bool IsAvailable { get; }

    LocalRuntimeMachineIdentity GetMachineIdentity();

    MachineAiConfigurationLoadResult LoadMachineAiConfiguration();

    /// <summary>
    /// migrationCompleted is passed alongside the configuration on every save.
    /// </summary>
    MachineAiConfigurationSaveResult SaveMachineAiConfiguration(
        MachineAiConfiguration configuration,
        bool migrationCompleted);

    void SaveVerification(LocalRuntimeVerificationRecord record);

    /// <summary>
    /// Returns null when no successful record matches all four keys.
    /// </summary>
    LocalRuntimeVerificationRecord? FindSuccessfulVerification(
        string machineKey,
        string runtimeKind,
        string taskModality,
        string configurationFingerprint);

    LocalRuntimeVerificationRecord? FindSuccessfulVerificationBySettingsFingerprint(
        string machineKey,
        string runtimeKind,
        string taskModality,
        string settingsFingerprint);

    /// <summary>
    /// Matches on both path hashes together and returns null when nothing matches.
    /// </summary>
    LocalRuntimeVerificationRecord? FindLatestSuccessfulVerificationByPathHashes(
        string machineKey,
        string runtimeKind,
        string taskModality,
        string executablePathHash,
        string modelPathHash);

    void MarkSuccessfulUse(string id);

    void ClearVerifications(string runtimeKind, string taskModality);

    /// <summary>
    /// Returns the number of records invalidated; a caller can treat 0 as "nothing matched".
    /// </summary>
    int InvalidateVerificationsForPathHashes(IReadOnlyCollection<string> pathHashes);

    /// <summary>
    /// Also returns a count of the records it invalidated.
    /// </summary>
    int InvalidateLegacyDownloadOperations();

    void SaveDeviceHealth(LocalRuntimeDeviceHealthRecord record);

    IReadOnlyList<LocalRuntimeDeviceHealthRecord> GetDeviceHealthRecords(string machineKey);

    void SaveHardwareBenchmark(LocalHardwareBenchmarkRecord record);

    IReadOnlyList<LocalHardwareBenchmarkRecord> GetHardwareBenchmarks(string machineKey);

    void SaveDownloadOperation(AiDownloadOperationRecord record);

    /// <summary>
    /// Null when no operation is stored under packageId.
    /// </summary>
    AiDownloadOperationRecord? GetDownloadOperation(string packageId);
}
