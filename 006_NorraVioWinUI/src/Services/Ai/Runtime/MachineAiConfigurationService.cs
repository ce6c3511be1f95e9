/*
 * Keeps one in-memory copy of the machine's AI configuration, loaded from the machine store and
 * rewritten through it. A single semaphore serializes InitializeAsync and UpdateAsync, so neither
 * sees the other's half-finished state. Callers read Current as a deep clone, so edits to it never
 * reach the cache. Updates only reach the cache after the store reads back a value matching the
 * authority fields that were saved.
 */
using System.Text.Json;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class MachineAiConfigurationService : IMachineAiConfigurationService
{
    private readonly ILocalMachineRuntimeStore _store;
    /// <summary>
    /// A null value means not initialized. IsInitialized and the Current getter both rely on this.
    /// </summary>
    private MachineAiConfiguration? _current;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string _initializationCode = "MachineConfiguration.NotInitialized";

    public MachineAiConfigurationService(ILocalMachineRuntimeStore store)
    {
        _store = store;
    }

    public bool IsInitialized => _current is not null;

    public MachineAiConfiguration Current
    {
        get
        {
            if (_current is null) throw new InvalidOperationException("Machine AI configuration is not initialized.");
            // A deep clone is returned so callers must go through UpdateAsync to change the cached
            // configuration.
            return _current.DeepClone();
        }
    }

    public string InitializationCode => _initializationCode;

    public async Task<MachineAiConfigurationInitializationResult> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The gate is acquired before the try, so a cancelled wait throws without calling Release
        // on a gate it never held.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Once anything is cached, further calls return it without touching the store.
            if (_current is not null)
                return new MachineAiConfigurationInitializationResult(true, Current, "MachineConfiguration.Ready", "Machine AI configuration is ready.", false);
            var loaded = _store.LoadMachineAiConfiguration();
            if (loaded.Found)
            {
                if (!loaded.Success || loaded.Configuration is null)
                {
                    // A stored but unreadable configuration is replaced in memory by a recovery
                    // draft and reported as success, with the store's code and message. Nothing is
                    // written back.
                    _current = CreateSetupDraft("RecoveryDraft");
                    _initializationCode = loaded.Code;
                    return new MachineAiConfigurationInitializationResult(true, Current, loaded.Code, loaded.Message, false);
                }
                // The version is read from the raw loaded value before normalization.
                var upgradedV4Authority = loaded.Configuration.ConfigurationVersion < 4;
                _current = loaded.Configuration.Normalize();
                // A JSON snapshot taken before classification shows whether PersistClassification
                // changed the management modes and so whether a resave is needed.
                var resolvedBeforeClassification = JsonSerializer.Serialize(_current.CapabilityManagementModes);
                AiCapabilityManagementAuthority.PersistClassification(_current);
                if (upgradedV4Authority || resolvedBeforeClassification != JsonSerializer.Serialize(_current.CapabilityManagementModes))
                {
                    var saveUpgrade = _store.SaveMachineAiConfiguration(_current, migrationCompleted: true);
                    if (!saveUpgrade.Success)
                    {
                        // If the upgrade cannot be saved, the cache is cleared so IsInitialized
                        // stays false.
                        _current = null;
                        _initializationCode = saveUpgrade.Code;
                        return new MachineAiConfigurationInitializationResult(false, null, saveUpgrade.Code, saveUpgrade.Message, false);
                    }
                }
                _initializationCode = "MachineConfiguration.Ready";
                return new MachineAiConfigurationInitializationResult(true, Current, _initializationCode, "Machine AI configuration loaded from the machine store.", false);
            }
            // Nothing was found and the load also failed, so the call fails with nothing cached.
            if (!loaded.Success)
            {
                _initializationCode = loaded.Code;
                return new MachineAiConfigurationInitializationResult(false, null, loaded.Code, loaded.Message, false);
            }

            // A store with no configuration yet gets a fresh setup draft, reported as success with
            // SetupRequired.
            _current = CreateSetupDraft("FreshMachineStore");
            _initializationCode = "MachineConfiguration.SetupRequired";
            return new MachineAiConfigurationInitializationResult(true, Current, _initializationCode, "AI is not configured on this computer.", false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _current = null;
            _initializationCode = "MachineConfiguration.InitializationFailed";
            return new MachineAiConfigurationInitializationResult(false, null, _initializationCode, "Machine-eldeNor configuration could not be initialized.", false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<MachineAiConfigurationSaveResult> UpdateAsync(MachineAiConfiguration configuration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The old value is snapshotted before saving so it can be written back if the
            // read-back check fails.
            var previous = _current?.DeepClone();
            var normalized = configuration.Normalize();
            normalized.Source = "MachineStore";
            normalized.UpdatedAtUtc = DateTimeOffset.UtcNow;
            var save = _store.SaveMachineAiConfiguration(normalized, migrationCompleted: true);
            if (!save.Success)
            {
                // A failed save leaves the cache and init code untouched.
                return save;
            }
            var readBack = _store.LoadMachineAiConfiguration();
            if (!readBack.Success || readBack.Configuration is null || !AuthorityEquals(normalized, readBack.Configuration))
            {
                // Do not cache a value that was not accepted by the same authoritative reader used at startup.
                if (previous is not null) _store.SaveMachineAiConfiguration(previous, migrationCompleted: true);
                return new MachineAiConfigurationSaveResult(false, "MachineConfiguration.ReadBackValidationFailed",
                    "Machine AI configuration could not be validated after saving; the previous authority was restored.");
            }
            // The cache is filled from the read-back copy, not the caller's object.
            _current = readBack.Configuration.Normalize();
            _initializationCode = "MachineConfiguration.Ready";
            return new MachineAiConfigurationSaveResult(true, "MachineConfiguration.Saved", "Machine-eldeNor configuration saved.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Scalar fields are compared ordinally, and collections by their JSON text, so element order
    /// matters. Source and UpdatedAtUtc are not compared, which means the timestamp set in
    /// UpdateAsync cannot cause a mismatch.
    /// </summary>
    private static bool AuthorityEquals(MachineAiConfiguration left, MachineAiConfiguration right)
        => string.Equals(left.Normalize().SelectedProvider, right.Normalize().SelectedProvider, StringComparison.Ordinal)
           && string.Equals(left.LlamaCppSettings.ExecutablePath, right.LlamaCppSettings.ExecutablePath, StringComparison.Ordinal)
           && string.Equals(left.LlamaCppSettings.DefaultModelPath, right.LlamaCppSettings.DefaultModelPath, StringComparison.Ordinal)
           && left.Runtime.Mode == right.Runtime.Mode
           && left.Runtime.State == right.Runtime.State
           && string.Equals(left.Runtime.ConfiguredRuntimePath, right.Runtime.ConfiguredRuntimePath, StringComparison.Ordinal)
           && string.Equals(left.Runtime.EffectiveRuntimePath, right.Runtime.EffectiveRuntimePath, StringComparison.Ordinal)
           && left.Runtime.RunningProcessId == right.Runtime.RunningProcessId
           && left.LlamaCppSettings.Port == right.LlamaCppSettings.Port
           && string.Equals(left.LocalHttpBaseUrl, right.LocalHttpBaseUrl, StringComparison.Ordinal)
           && left.Runtime.RepositoryGeneration == right.Runtime.RepositoryGeneration
           && JsonSerializer.Serialize(left.ModelInstallations) == JsonSerializer.Serialize(right.ModelInstallations)
           && JsonSerializer.Serialize(left.CapabilityBindings) == JsonSerializer.Serialize(right.CapabilityBindings)
           && JsonSerializer.Serialize(left.CapabilityManagementModes) == JsonSerializer.Serialize(right.CapabilityManagementModes)
           && JsonSerializer.Serialize(left.SavedManualTextConfiguration) == JsonSerializer.Serialize(right.SavedManualTextConfiguration)
           && JsonSerializer.Serialize(left.ExecutionProfileBindings) == JsonSerializer.Serialize(right.ExecutionProfileBindings);

    /// <summary>
    /// Builds a normalized placeholder with no setup-completion time and the runtime marked
    /// NotConfigured. Source records which path created it.
    /// </summary>
    private static MachineAiConfiguration CreateSetupDraft(string source)
        => new MachineAiConfiguration()
        {
            Source = source,
            SetupCompletedAtUtc = null,
            Runtime = new MachineAiRuntimeConfiguration { State = MachineAiComponentState.NotConfigured }
        }.Normalize();
}
