/*
 * Holds a fixed, in-memory list of eleven manual beta sign-off scenarios and hands it out
 * unchanged. Each entry pairs a short ID and the section it belongs to with plain-text purpose,
 * prerequisites, steps and expected result. Callers can show the checklist or record results
 * against it without any file or network access.
 */
namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Every field is free text meant for display. IDs such as "VAULT-RECOVERY-01" fit within the
/// 120-character scenario ID limit that the evidence service enforces.
/// </summary>
public sealed record BetaSignoffScenario(string Id, string Section, string Purpose, string Prerequisites, string Steps, string ExpectedResult);

public sealed class BetaSignoffScenarioCatalog : IBetaSignoffScenarioCatalog
{
    /// <summary>
    /// Built once when the class is first used and shared by all instances. Entries keep their
    /// listed order, from build and tests through Vault, content, runtime, output and install to
    /// privacy checks. Nothing here checks for duplicate IDs, so a new entry needs an ID that is
    /// not already used.
    /// </summary>
    private static readonly IReadOnlyList<BetaSignoffScenario> Scenarios =
    [
        new BetaSignoffScenario("BUILD-01", "Build and deterministic tests", "Record the deterministic suite result.", "Debug or CodexVerify build.", "Run focused privacy/Vault tests, then the full deterministic suite.", "All results are recorded; failures remain Fail or Blocked."),
        new BetaSignoffScenario("VAULT-TRANSFER-01", "Portable Student Vault", "Verify a DPAPI-crossing transfer.", "Two Windows profiles or computers; synthetic data only.", "Export, verify, transfer DB without raw Vault, import/rekey, restart, compare safe fingerprints/counts.", "Old or new Vault is readable; no keys, names, paths, or plaintext enter evidence."),
        new BetaSignoffScenario("VAULT-RECOVERY-01", "Portable Student Vault", "Exercise each crash-safe activation boundary.", "CodexVerify/Debug and a readable old Vault.", "Set SOLDEREN_VERIFY_TERMINATE_AT to each documented stage, import, restart, inspect recovery.", "Exactly one readable active Vault and matching binding/wrapper remain."),
        new BetaSignoffScenario("PROTECTED-01", "Protected-content lifecycle", "Observe protective Windows events.", "Configured protected-content password.", "Test lock, user switch/disconnect, suspend/resume, cross-window lock, focus and picker exceptions.", "Only protective events relock; normal focus changes do not."),
        new BetaSignoffScenario("VISION-01", "Vision runtime", "Verify the real selected Vision runtime.", "Configured llama-server, model, projector and synthetic probe.", "Test verification, fingerprint staleness, process/cancel/error paths and review actions.", "A non-empty reviewed result is produced only by the verified Vision route."),
        new BetaSignoffScenario("PDF-01", "PDF intake", "Run selectable, scanned and mixed PDF matrix.", "Synthetic fixtures only.", "Process, cancel, reprocess, restart and replace source for each fixture.", "No duplicated or green-without-stored output state."),
        new BetaSignoffScenario("PREVIEW-01", "Paged Preview and PDF output", "Inspect rendering and output parity.", "Committed synthetic Unicode/layout fixture; each Windows scaling level.", "Inspect 100/125/150/200%, zoom, resize, audience variants, cancellation and cache cleanup.", "Preview/PDF are readable and no clipping, double scaling or leaked temp files occurs."),
        new BetaSignoffScenario("PRINT-01", "Printing", "Verify PDF-based handoff.", "Microsoft Print to PDF and physical printer where available.", "Print portrait A4, tables, image and audience variants through the Windows PDF viewer.", "Result and safe driver/viewer metadata are recorded; driver variance remains external."),
        new BetaSignoffScenario("INSTALL-01", "Clean install and repair", "Validate the actual package lifecycle.", "Clean profile or disposable Windows environment.", "Install, first launch, configure, repair, upgrade, uninstall and inspect retention policy.", "No user data is deleted unexpectedly; no installer means Blocked."),
        new BetaSignoffScenario("NATIVE-01", "Native runtime cancellation/crash", "Confirm lease/busy-state cleanup.", "Configured local text, Vision and Whisper runtime.", "Cancel loading/generation and force process exits; restart each runtime.", "No stuck Generating/Processing state or retained workload lease."),
        new BetaSignoffScenario("PRIVACY-01", "Privacy and log-marker inspection", "Search app-owned artifacts for synthetic markers.", "Synthetic marker values only.", "Inspect app/runtime logs, support snapshot, stores, package, journals, cache and app temp folders.", "No plaintext marker/password/prompt/transcript appears outside authorized encrypted payloads.")
    ];
    /// <summary>
    /// Returns the same static list on every call rather than a copy, so all callers see one order
    /// and one set of entries. The interface type exposes no way to change it.
    /// </summary>
    public IReadOnlyList<BetaSignoffScenario> GetAll() => Scenarios;
}
