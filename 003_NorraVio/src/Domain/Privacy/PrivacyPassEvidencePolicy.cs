/*
 * Turns a privacy pass into hashes and version tags, and later decides whether filtered text may
 * still be used. HashContent gives an uppercase hex SHA-256 of UTF-8 text. HashRedactionContext
 * folds the normalized context fields and the current version constants into one such hash.
 * AuthorizeFilteredText runs ordered checks and returns the first failing code, or a success
 * decision.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorraVio.Domain.Privacy;

public sealed record PrivacyPassEvidence(bool Success,bool ContainsSensitiveSupportData,string InputContentHash,string FilteredContentHash,string RedactionContextHash,string EngineVersion,string RuleSetVersion,DateTimeOffset CompletedAtUtc,string ManualEditsHash);
public sealed record PrivacyPassAuthorizationDecision(bool Authorized,string Code,string Message);
public static class PrivacyPassEvidencePolicy
{
    public const string CurrentEngineVersion = "privacy-pass-engine-v1";
    public const string CurrentRuleSetVersion = "student-redaction-rules-v1";
    /// <summary>
    /// Null content hashes the same as the empty string; the result is always 64 uppercase hex
    /// characters.
    /// </summary>
    public static string HashContent(string content) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content ?? string.Empty)));
    /// <summary>
    /// Joining with the unit separator keeps field boundaries distinct, so "ab"+"c" and "a"+"bc"
    /// hash differently. Because the version constants are included, changing either one changes
    /// every context hash.
    /// </summary>
    public static string HashRedactionContext(string inputContentHash,string studentAlias,string sourceContextItemId,string evaluationId,string locale,string localTermsHash,string manualEditEvidence)
        => HashContent(string.Join('\x1f',Normalize(inputContentHash),Normalize(studentAlias),Normalize(sourceContextItemId),Normalize(evaluationId),Normalize(locale),Normalize(localTermsHash),CurrentEngineVersion,CurrentRuleSetVersion,Normalize(manualEditEvidence)));
    public static PrivacyPassAuthorizationDecision AuthorizeFilteredText(PrivacyPassEvidence evidence,string filteredText,string currentRedactionContextHash)
    {
        // The checks run in a fixed order and the first failure decides the code. For example, an
        // unsuccessful pass reports Missing even if its versions are also old.
        if(evidence is null || !evidence.Success)
            return Block("PrivacyPass.Missing","A successful Privacy Pass is required.");
        if(evidence.ContainsSensitiveSupportData)
            return Block("PrivacyPass.SensitiveSupportData","Sensitive support information blocks AI and export.");
        // Evidence with any blank hash or a default timestamp counts as stale, as does an engine
        // or rule-set string that differs ordinally from the current constants.
        if(string.IsNullOrWhiteSpace(evidence.InputContentHash) || string.IsNullOrWhiteSpace(evidence.FilteredContentHash) || string.IsNullOrWhiteSpace(evidence.RedactionContextHash) || evidence.CompletedAtUtc == default ||
           !string.Equals(evidence.EngineVersion,CurrentEngineVersion,StringComparison.Ordinal) || !string.Equals(evidence.RuleSetVersion,CurrentRuleSetVersion,StringComparison.Ordinal))
            return Block("PrivacyPass.StaleVersion","The Privacy Pass evidence is missing or uses an older engine/rule set.");
        // Both hashes are decoded to bytes before a constant-time comparison, so hex letter case
        // does not matter. A hash that cannot be decoded, or is not 32 bytes long, blocks.
        if(string.IsNullOrWhiteSpace(currentRedactionContextHash) || !TryDecodeHash(evidence.RedactionContextHash,out var evidenceContextHash) || !TryDecodeHash(currentRedactionContextHash,out var currentContextHash) ||
           !CryptographicOperations.FixedTimeEquals(evidenceContextHash,currentContextHash))
            return Block("PrivacyPass.RedactionContextChanged","The student alias or redaction context changed after Privacy Pass.");
        // The text being authorized is rehashed here rather than trusting the stored filtered
        // hash.
        var filteredHash = HashContent(filteredText);
        if(!TryDecodeHash(evidence.FilteredContentHash,out var evidenceFilteredHash) || !TryDecodeHash(filteredHash,out var currentFilteredHash) || !CryptographicOperations.FixedTimeEquals(evidenceFilteredHash,currentFilteredHash))
            return Block("PrivacyPass.ContentChanged","The filtered student text changed after Privacy Pass.");
        // A blank ManualEditsHash skips this check. Otherwise it must equal the fresh uppercase
        // hash exactly and ordinally.
        if(!string.IsNullOrWhiteSpace(evidence.ManualEditsHash) && !string.Equals(evidence.ManualEditsHash,filteredHash,StringComparison.Ordinal))
            return Block("PrivacyPass.ManualEditsChanged","The teacher-edit evidence no longer matches the current filtered text.");
        return new(true,"PrivacyPass.Current","Privacy Pass evidence is current.");
    }
    static PrivacyPassAuthorizationDecision Block(string code,string message) => new(false,code,message);
    /// <summary>
    /// Accepts only hex that decodes to exactly 32 bytes, the SHA-256 size; on bad hex the out
    /// value is an empty array.
    /// </summary>
    static bool TryDecodeHash(string value,out byte[] hash)
    {
        try{hash=Convert.FromHexString(value);return hash.Length==32;}
        catch(FormatException){hash=[];return false;}
    }
    /// <summary>
    /// Null becomes empty, surrounding whitespace is trimmed and the text is composed to Unicode
    /// Form C, so equivalent spellings hash alike.
    /// </summary>
    internal static string Normalize(string value) => (value ?? string.Empty).Trim().Normalize(NormalizationForm.FormC);
}
