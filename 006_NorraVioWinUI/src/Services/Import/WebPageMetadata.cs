/*
 * Reads and updates the JSON metadata saved for a web-page source, changing only the keys it owns
 * and keeping all other properties. Text that is not a parseable JSON object counts as empty:
 * reads report false, and writes start from a new object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public static class WebPageMetadata
{
    public static bool IsWebPage(string? json)=>TryRead(json,out _);
    public static bool HasTeacherEdits(string? json)=>ReadBool(json,"extractedTextEditedByTeacher","ExtractedTextEditedByTeacher");
    public static string MarkTeacherEdited(string? json,DateTime utcNow,string source)
    { var root=Root(json); root["extractedTextEditedByTeacher"]=true; root["extractedTextEditedAtUtc"]=utcNow.ToString("O"); root["extractedTextEditSource"]=source; return root.ToJsonString(); }
    /// <summary>
    /// DeepClone is needed because each value still belongs to fresh, and a JSON node cannot be
    /// added to a second parent. The teacher-edit fields are then cleared, and whether edits were
    /// replaced is recorded along with the time.
    /// </summary>
    public static string MergeRefresh(string? json,WebPageSourceMetadata metadata,DateTime utcNow,bool replacedTeacherEdits)
    { var root=Root(json); var fresh=JsonSerializer.SerializeToNode(metadata)?.AsObject() ?? new(); foreach(var pair in fresh) root[pair.Key]=pair.Value?.DeepClone(); root["extractedTextEditedByTeacher"]=false; root["extractedTextEditedAtUtc"]=null; root["extractedTextEditSource"]=null; root["lastRefreshReplacedTeacherEdits"]=replacedTeacherEdits; root["lastRefreshReplacementAtUtc"]=utcNow.ToString("O"); return root.ToJsonString(); }
    public static bool TryRead(string? json,out WebPageSourceMetadata metadata)
    {
        metadata=new(); if(!LooksLikeJsonObject(json)) return false;
        // Parsed JSON counts as a web page only when OriginalUri or CanonicalUri is non-blank.
        try { metadata=JsonSerializer.Deserialize<WebPageSourceMetadata>(json!)??new(); return !string.IsNullOrWhiteSpace(metadata.OriginalUri)||!string.IsNullOrWhiteSpace(metadata.CanonicalUri); }
        catch(JsonException) { metadata=new(); return false; } catch(NotSupportedException) { metadata=new(); return false; }
    }
    private static JsonObject Root(string? json) { if(!LooksLikeJsonObject(json)) return new(); try { return JsonNode.Parse(json!) as JsonObject ?? new(); } catch(JsonException) { return new(); } }
    private static bool ReadBool(string? json,params string[] names) { var root=Root(json); foreach(var name in names) if(root[name] is JsonValue value && value.TryGetValue<bool>(out var result) && result) return true; return false; }
    /// <summary>
    /// This cheap shape test lets blank text, arrays and scalars skip parsing. For example, padded
    /// "  { }  " passes and "[1]" does not.
    /// </summary>
    private static bool LooksLikeJsonObject(string? json) { if(string.IsNullOrWhiteSpace(json)) return false; var value=json.AsSpan().Trim(); return value.Length>=2&&value[0]=='{'&&value[^1]=='}'; }
}
