/*
 * Declares the data shapes for machine AI configuration: result records that report a load or save
 * with a code and message, and a binding record that ties a capability to a profile, platform,
 * backend and adapter, with component bindings and optional verification evidence. The evidence
 * holds hashes and a probe identity. These records hold data only, and the two property-style
 * records start with empty strings, so new instances have no null text members.
 */
using System.Text.Json;
using Microsoft.Win32;
using System.Security.Cryptography;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Models.Ai.Runtime;

/// <summary>
/// Success, Found and IsCorrupt are separate flags, so a caller checks each one rather than
/// inferring one from another. Configuration is nullable.
/// </summary>
public sealed record MachineAiConfigurationLoadResult(
    bool Success,
    bool Found,
    bool IsCorrupt,
    MachineAiConfiguration? Configuration,
    string Code,
    string Message,
    bool MigrationCompleted);

public sealed record MachineAiConfigurationSaveResult(
    bool Success,
    string Code,
    string Message);
public sealed record MachineAiProfileVerificationEvidence {
    public string EvidenceId {
        get;
        init;
    }

    public string ProfileIdentityHash {
        get;
        init;
    }

    public string ComponentReceiptSetHash {
        get;
        init;
    }

    public string RuntimeIdentityHash {
        get;
        init;
    }

    public string DeviceBackendHash {
        get;
        init;
    }

    public string ProbeId {
        get;
        init;
    }

    public string ProbeVersion {
        get;
        init;
    }

    public System.DateTimeOffset VerifiedAtUtc {
        get;
        init;
    }

    /// <summary>
    /// VerifiedAtUtc is not set here, so it keeps default(DateTimeOffset) until an initializer
    /// supplies it.
    /// </summary>
    public MachineAiProfileVerificationEvidence() {
        EvidenceId = "";
        ProfileIdentityHash = "";
        ComponentReceiptSetHash = "";
        RuntimeIdentityHash = "";
        DeviceBackendHash = "";
        ProbeId = "";
        ProbeVersion = "";
    }
}
public sealed record MachineAiExecutionProfileBinding {
    public string Capability {
        get;
        init;
    }

    public string ProfileId {
        get;
        init;
    }

    public string ProfileVersion {
        get;
        init;
    }

    public string Platform {
        get;
        init;
    }

    public string Architecture {
        get;
        init;
    }

    public string BackendId {
        get;
        init;
    }

    public string AdapterId {
        get;
        init;
    }

    public MachineAiBindingAuthority Authority {
        get;
        init;
    }

    public System.Collections.Generic.List<MachineAiProfileComponentBinding> Components {
        get;
        init;
    }

    public MachineAiProfileVerificationEvidence? VerificationEvidence {
        get;
        init;
    }

    public MachineAiComponentState State {
        get;
        init;
    }

    public System.DateTimeOffset ActivatedAtUtc {
        get;
        init;
    }

    /// <summary>
    /// New bindings start as ConfiguredUnverified under ManagedV2 with an empty component list.
    /// VerificationEvidence stays null until it is set.
    /// </summary>
    public MachineAiExecutionProfileBinding() {
        Capability = "";
        ProfileId = "";
        ProfileVersion = "";
        Platform = "";
        Architecture = "";
        BackendId = "";
        AdapterId = "";
        Authority = MachineAiBindingAuthority.ManagedV2;
        // The property is init-only, but the list itself can still be changed. A with-expression
        // copies this reference, so the copy and the source share one list.
        Components = new System.Collections.Generic.List<MachineAiProfileComponentBinding>();
        State = MachineAiComponentState.ConfiguredUnverified;
    }
}
