/*
 * Builds, checks and stores teacher-confirmed beta sign-off results as a JSON array in one file.
 * Create validates its input, trims it, and stamps the completion time, app and Windows versions
 * and a short machine hash. Record validates again and requires explicit confirmation. It then
 * appends under a lock by rewriting the whole file through a temporary file. Read returns the
 * stored list, or an empty one when the file is missing or cannot be loaded.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraVio.WinUI.Services.Privacy;

public sealed record BetaSignoffEvidence(string ScenarioId, string ScenarioVersion, string Result, DateTimeOffset StartedAtUtc, DateTimeOffset CompletedAtUtc, string AppVersion, string WindowsVersion, string MachineProfileHash, string? DeviceProfile, string? SafeFailureCode, string? TeacherNote);

/// <summary>
/// A result must match one of these six exact strings, and the check is case-sensitive, so "pass"
/// is rejected.
/// </summary>
public static class BetaSignoffResults { public const string Pass="Pass", Fail="Fail", Partial="Partial", Blocked="Blocked", NotRun="NotRun", NotApplicable="NotApplicable"; public static bool IsValid(string value) => value is Pass or Fail or Partial or Blocked or NotRun or NotApplicable; }

public sealed class BetaSignoffEvidenceService : IBetaSignoffEvidenceService
{
    private const int MaxTextLength = 500;
    /// <summary>
    /// Serializes Read and Record within one service instance only; separate instances or processes
    /// using the same path are not coordinated.
    /// </summary>
    private readonly object _gate = new();
    public BetaSignoffEvidenceService() : this(DefaultPath()) { }
    public BetaSignoffEvidenceService(string evidencePath) { EvidencePath = Path.GetFullPath(evidencePath); }
    public string EvidencePath { get; }
    public static string DefaultPath() => Path.Combine(ApplicationDataPaths.SignoffDirectory, "beta-signoff-evidence.json");

    /// <summary>
    /// Validation runs on the raw strings before trimming, so length limits count surrounding
    /// spaces. Optional notes that are empty or only whitespace are stored as null.
    /// </summary>
    public BetaSignoffEvidence Create(string scenarioId, string scenarioVersion, string result, DateTimeOffset startedAtUtc, string? deviceProfile = null, string? safeFailureCode = null, string? teacherNote = null)
    {
        ValidateScenario(scenarioId, scenarioVersion, result, deviceProfile, safeFailureCode, teacherNote);
        return new BetaSignoffEvidence(scenarioId.Trim(), scenarioVersion.Trim(), result, startedAtUtc, DateTimeOffset.UtcNow,
            System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown", Environment.OSVersion.VersionString,
            MachineProfileHash(), Clean(deviceProfile), Clean(safeFailureCode), Clean(teacherNote));
    }

    public IReadOnlyList<BetaSignoffEvidence> Read()
    {
        lock (_gate)
        {
            // Any failure, including malformed JSON, yields an empty list instead of an exception.
            try { return ReadFile(); }
            catch { return []; }
        }
    }

    private List<BetaSignoffEvidence> ReadFile() => File.Exists(EvidencePath) ? JsonSerializer.Deserialize<List<BetaSignoffEvidence>>(File.ReadAllText(EvidencePath)) ?? [] : [];

    public void Record(BetaSignoffEvidence evidence, bool teacherConfirmed)
    {
        if (!teacherConfirmed) throw new InvalidOperationException("A teacher must explicitly confirm a beta sign-off result.");
        ValidateScenario(evidence.ScenarioId, evidence.ScenarioVersion, evidence.Result, evidence.DeviceProfile, evidence.SafeFailureCode, evidence.TeacherNote);
        // Evidence from Create passes this check whenever startedAtUtc is not later than the
        // moment Create ran.
        if (evidence.CompletedAtUtc < evidence.StartedAtUtc) throw new ArgumentException("Completion time cannot precede start time.", nameof(evidence));
        lock (_gate)
        {
            // ReadFile has none of Read's fallback, so an existing file that cannot be read or parsed
            // stops the add and is kept as it is. The whole file is rewritten on every add.
            var items = ReadFile();
            items.Add(evidence);
            Directory.CreateDirectory(Path.GetDirectoryName(EvidencePath)!);
            var temp = EvidencePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The data is written to a uniquely named temp file and then moved over the target, so
            // a failed write leaves the previous file whole. The finally block removes the temp
            // file only when the move did not happen.
            try { File.WriteAllText(temp, JsonSerializer.Serialize(items)); File.Move(temp, EvidencePath, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    private static void ValidateScenario(string scenarioId, string scenarioVersion, string result, params string?[] metadata)
    {
        if (string.IsNullOrWhiteSpace(scenarioId) || scenarioId.Length > 120 || string.IsNullOrWhiteSpace(scenarioVersion) || scenarioVersion.Length > 40)
            throw new ArgumentException("Scenario identifiers must be compact metadata.");
        if (!BetaSignoffResults.IsValid(result)) throw new ArgumentException("Unsupported sign-off result.", nameof(result));
        // Applies only to the three optional notes. For example, "C:\Temp" fails on the drive
        // separator, "a/b" fails on the slash, and a 501-character note fails on length.
        if (metadata.Any(value => value is not null && (value.Length > MaxTextLength || ContainsUnsafeEvidence(value))))
            throw new ArgumentException("Evidence metadata must not contain paths, line breaks, or protected content markers.");
    }
    private static bool ContainsUnsafeEvidence(string? value) => !string.IsNullOrEmpty(value) && (value.Contains('\n') || value.Contains('\r') || value.Contains(":\\", StringComparison.Ordinal) || value.Contains("/", StringComparison.Ordinal));
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Joins machine name, domain, user name and OS version with bars, hashes them with SHA-256,
    /// and keeps the first 16 uppercase hex characters (8 bytes). Runs from one profile can then be
    /// grouped without storing those names.
    /// </summary>
    private static string MachineProfileHash() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.UserName}|{Environment.OSVersion.Version}"))).Substring(0, 16);
}
