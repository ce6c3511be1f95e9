/*
 * Turns the raw bytes of a schema version 1 AI package manifest into a validated
 * AiPackageManifestV1, or into a failure result with an error code, a message and usually the
 * offending field name. Read parses the JSON, rejects unknown top-level keys, parses each field
 * through small Required/Optional helpers, builds the manifest and then checks rules that depend
 * on the package type. The helpers report problems by throwing the private ManifestException, and
 * Read catches it and turns it into a result, so no validation error escapes as an exception.
 * Strings are mapped to enums by exact, case-sensitive switch tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraVio.WinUI.Models.Ai.RepositoryV1;
using NorraVio.WinUI.Services.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

/// <summary>
/// Reads and validates schema version 1 AI package manifests.
/// </summary>
public sealed class AiPackageManifestV1Reader : IAiPackageManifestV1Reader
{
    /// <summary>
    /// Whitelist of top-level keys. Read rejects any other key before it checks required fields, so
    /// an object with an extra key is reported for that key even if required keys are missing too.
    /// </summary>
    private static readonly HashSet<string> Allowed = ["schemaVersion","packageId","packageVersion","upstreamVersion","displayName","description","packageType","runtimeFamily","minimumRuntimeVersion","modelFamily","modelTypes","promptInstructorPackageId","platform","architecture","backend","hardware","quality","releaseChannel","lifecycleStatus","files"];

    /// <summary>
    /// Validation stops at the first problem, and only that problem is returned. The order of the
    /// checks below decides which error a caller sees. Malformed JSON maps to InvalidJson, and
    /// every helper failure maps to the code and field carried by ManifestException.
    /// </summary>
    public AiPackageManifestV1Result<AiPackageManifestV1> Read(ReadOnlyMemory<byte> bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Fail("The manifest must be a JSON object.");
            foreach (var property in root.EnumerateObject()) if (!Allowed.Contains(property.Name)) return Fail("The manifest contains an unsupported property.", property.Name);
            // RequiredInt throws if the key is missing or is not an Int32, and the explicit check
            // then turns any other integer, for example 2, into a schema-version failure.
            var schema = RequiredInt(root, "schemaVersion"); if (schema is not 1) return Fail("Only package manifest schemaVersion 1 is supported.", "schemaVersion");
            var type = PackageType(RequiredString(root, "packageType"));
            var filesElement = Required(root,"files"); if (filesElement.ValueKind != JsonValueKind.Array) return Fail("files must be an array.", "files");
            // ToArray runs ParseFile on every entry right away, so a bad entry throws inside the
            // try and is reported through the catch.
            var files = filesElement.EnumerateArray().Select(ParseFile).ToArray();
            // An empty array fails, and so do two paths that differ only in letter case:
            // "a/Model.gguf" and "A/model.gguf" count as duplicates.
            if (files.Length == 0 || files.Select(f=>f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length) return Fail("files must contain unique entries.", "files");
            // Arguments are evaluated left to right, so packageId is validated before
            // packageVersion, and so on. Optional keys that are absent or set to JSON null become
            // null here, and only ValidateByType decides whether that is allowed.
            var manifest = new AiPackageManifestV1(schema, RequiredId(root,"packageId"), RequiredVersion(root,"packageVersion"), RequiredString(root,"displayName"), type, Channel(RequiredString(root,"releaseChannel")), Lifecycle(RequiredString(root,"lifecycleStatus")), files, OptionalString(root,"upstreamVersion"), OptionalString(root,"description"), OptionalEnum(root,"runtimeFamily",RuntimeFamily), OptionalString(root,"minimumRuntimeVersion"), OptionalString(root,"modelFamily"), OptionalArray(root,"modelTypes",ModelType), OptionalString(root,"promptInstructorPackageId"), OptionalEnum(root,"platform",Platform), OptionalEnum(root,"architecture",Architecture), OptionalEnum(root,"backend",Backend), OptionalObject(root,"hardware",ParseHardware), OptionalObject(root,"quality",ParseQuality));
            // Runs after construction because its rules compare several fields and read members of
            // the built manifest.
            ValidateByType(manifest);
            return AiPackageManifestV1Result<AiPackageManifestV1>.Ok(manifest);
        }
        catch (JsonException) { return AiPackageManifestV1Result<AiPackageManifestV1>.Fail(AiPackageManifestV1Error.InvalidJson,"The package manifest is not valid JSON."); }
        catch (ManifestException e) { return AiPackageManifestV1Result<AiPackageManifestV1>.Fail(e.Code, e.Message, e.Field); }
    }

    /// <summary>
    /// Checks rules that span several fields, branching on package type, and throws SchemaInvalid
    /// on the first violation. The final memory check applies to every type that carries hardware
    /// data.
    /// </summary>
    private static void ValidateByType(AiPackageManifestV1 m)
    {
        if (m.PackageType == AiPackageTypeV1.Runtime)
        {
            // A runtime needs a concrete family, platform, architecture, backend and hardware, and
            // exactly one file with the entrypoint role. Zero or two entrypoint files both fail.
            if (!m.RuntimeFamily.HasValue || m.Platform is null || m.Architecture is null || m.Backend is null || m.Hardware is null || m.Entrypoint is null || m.Files.Count(f => f.Role == AiPackageFileRoleV1.Entrypoint) != 1) throw Invalid("Runtime packages require family/platform/architecture/backend/hardware and exactly one entrypoint.");
            // A runtime must not carry any model-only field, including a non-empty model type
            // list.
            if (m.ModelFamily is not null || m.EffectiveModelTypes.Count > 0 || m.Quality is not null || m.PromptInstructorPackageId is not null || m.MinimumRuntimeVersion is not null) throw Invalid("Runtime packages contain model-only fields.");
        }
        else if (m.PackageType == AiPackageTypeV1.Model)
        {
            // A model needs at least one file with the model role. Other file roles may appear
            // next to it.
            if (!m.RuntimeFamily.HasValue || string.IsNullOrWhiteSpace(m.ModelFamily) || m.EffectiveModelTypes.Count == 0 || m.Hardware is null || m.Quality is null || !m.Files.Any(f => f.Role == AiPackageFileRoleV1.Model)) throw Invalid("Model packages require family, model types, runtime family, hardware, quality and a model file.");
            // A model names only a runtime family, never a concrete platform, architecture or
            // backend.
            if (m.Platform.HasValue || m.Architecture.HasValue || m.Backend.HasValue) throw Invalid("Model packages cannot select a concrete runtime backend.");
        }
        else
        {
            // This branch covers the prompt-instructor type, the only PackageType value left after
            // the two above.
            if (m.Files.Count(f => f.Role == AiPackageFileRoleV1.PromptInstructor) != 1) throw Invalid("Prompt instructor packages require exactly one prompt-instructor file.");
            if (m.RuntimeFamily.HasValue || m.MinimumRuntimeVersion is not null || m.ModelFamily is not null || m.EffectiveModelTypes.Count > 0 || m.PromptInstructorPackageId is not null || m.Platform.HasValue || m.Architecture.HasValue || m.Backend.HasValue || m.Hardware is not null || m.Quality is not null) throw Invalid("Prompt instructor packages contain unsupported fields.");
        }
        // A missing VRAM value counts as 0. For example, minimumVramMiB 4096 with no recommended
        // value gives 0 < 4096 and fails, while two missing values give 0 < 0 and pass.
        if (m.Hardware is not null && (m.Hardware.RecommendedRamMiB < m.Hardware.MinimumRamMiB || m.Hardware.RecommendedVramMiB.GetValueOrDefault() < m.Hardware.MinimumVramMiB.GetValueOrDefault())) throw Invalid("Recommended memory cannot be lower than minimum memory.", "hardware");
    }

    /// <summary>
    /// Parses one element of files and throws on the first problem, which ends the whole Read call.
    /// </summary>
    private static AiPackageFileV1 ParseFile(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) throw Invalid("A file entry must be an object.", "files");
        EnsureOnly(e, ["path","role","sizeBytes","sha256"]);
        var path = RequiredString(e, "path");
        // This is the one check that uses the UnsafePath code instead of SchemaInvalid, so callers
        // can tell it apart.
        if (!AiRepositoryPathSafety.IsSafeRelativePath(path)) throw new ManifestException(AiPackageManifestV1Error.UnsafePath, "The package file path is unsafe.", "files.path");
        // The length is 64 because SHA-256 gives 32 bytes as 64 hex digits. Uri.IsHexDigit also
        // accepts A–F, so the lower-case comparison is what rejects upper-case digests.
        var sha = RequiredString(e, "sha256"); if (sha.Length != 64 || sha.Any(c => !Uri.IsHexDigit(c)) || sha != sha.ToLowerInvariant()) throw Invalid("A file SHA-256 must be lower-case hexadecimal.", "files.sha256");
        // The role is parsed before the size, so a bad role is reported first. A size below 0
        // fails, and 0 is accepted.
        return new(path, FileRole(RequiredString(e,"role")), RequiredInt64(e,"sizeBytes",0), sha);
    }

    private static AiPackageHardwareRequirementsV1 ParseHardware(JsonElement e)
    {
        EnsureOnly(e, new[]{"minimumRamMiB","recommendedRamMiB","minimumVramMiB","recommendedVramMiB","gpuRequired","nvidiaRequired"});
        // RAM limits are required and must be at least 0. VRAM limits are optional and become
        // null. The two flags become false when absent or null.
        return new(RequiredInt64(e,"minimumRamMiB",0), RequiredInt64(e,"recommendedRamMiB",0), OptionalInt64(e,"minimumVramMiB",0), OptionalInt64(e,"recommendedVramMiB",0), OptionalBool(e,"gpuRequired"), OptionalBool(e,"nvidiaRequired"));
    }
    private static AiPackageQualityV1 ParseQuality(JsonElement e)
    {
        EnsureOnly(e, new[]{"quality","speed","memoryEfficiency","recommendationTier"});
        // Each score must be an integer from 1 to 5 inclusive, so 0 or 6 fails.
        return new(RequiredInt(e,"quality",1,5), RequiredInt(e,"speed",1,5), RequiredInt(e,"memoryEfficiency",1,5), Tier(RequiredString(e,"recommendationTier")));
    }
    /// <summary>
    /// Used for nested objects, where the allowed keys are given per call, and it reports the first
    /// unknown key as the field.
    /// </summary>
    private static void EnsureOnly(JsonElement e, IEnumerable<string> allowed) { var a = new HashSet<string>(allowed); foreach (var p in e.EnumerateObject()) if (!a.Contains(p.Name)) throw Invalid("The manifest contains an unsupported property.", p.Name); }
    /// <summary>
    /// A key that is present with a JSON null value passes here, and the typed helpers that call
    /// this one then reject it.
    /// </summary>
    private static JsonElement Required(JsonElement e,string n) => e.TryGetProperty(n,out var v) ? v : throw Invalid("A required property is missing.",n);
    /// <summary>
    /// Whitespace-only strings are treated like empty ones and fail.
    /// </summary>
    private static string RequiredString(JsonElement e,string n) { var v=Required(e,n); if(v.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(v.GetString())) throw Invalid("A non-empty string is required.",n); return v.GetString()!; }
    /// <summary>
    /// Absent or null gives null. Any other non-string value, or a blank string, fails through
    /// RequiredString.
    /// </summary>
    private static string? OptionalString(JsonElement e,string n) => e.TryGetProperty(n,out var _)&&e.GetProperty(n).ValueKind!=JsonValueKind.Null ? RequiredString(e,n):null;
    private static T? OptionalObject<T>(JsonElement e,string n,Func<JsonElement,T> parse)where T:class => e.TryGetProperty(n,out var v)&&v.ValueKind!=JsonValueKind.Null?parse(v):null;
    /// <summary>
    /// TryGetInt32 fails for numbers with a fraction or outside Int32, so these fail with the same
    /// message as out-of-range values.
    /// </summary>
    private static int RequiredInt(JsonElement e,string n,int min=int.MinValue,int max=int.MaxValue){var v=Required(e,n); if(v.ValueKind!=JsonValueKind.Number||!v.TryGetInt32(out var i)||i<min||i>max)throw Invalid("An integer value is invalid.",n); return i;}
    /// <summary>
    /// The message says non-negative, and every caller here passes 0 as the minimum.
    /// </summary>
    private static long RequiredInt64(JsonElement e,string n,long min){var v=Required(e,n); if(v.ValueKind!=JsonValueKind.Number||!v.TryGetInt64(out var i)||i<min)throw Invalid("A non-negative integer value is required.",n); return i;}
    private static long? OptionalInt64(JsonElement e,string n,long min)=>e.TryGetProperty(n,out var v)&&v.ValueKind!=JsonValueKind.Null?RequiredInt64(e,n,min):null;
    /// <summary>
    /// Absent or null gives false. Only JSON true or false is accepted, so the string "true" fails.
    /// </summary>
    private static bool OptionalBool(JsonElement e,string n)=>e.TryGetProperty(n,out var v)&&v.ValueKind!=JsonValueKind.Null&&(v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : throw Invalid("A boolean value is required.",n));
    private static T? OptionalEnum<T>(JsonElement e,string n,Func<string,T> parse)where T:struct=>e.TryGetProperty(n,out var _)&&e.GetProperty(n).ValueKind!=JsonValueKind.Null?parse(RequiredString(e,n)):null;
    /// <summary>
    /// Each element must be a JSON string and is mapped before Distinct, so ["llm","llm"] becomes a
    /// single Llm. An empty array gives an empty array rather than null.
    /// </summary>
    private static T[]? OptionalArray<T>(JsonElement e,string n,Func<string,T> parse)=>e.TryGetProperty(n,out var v)&&v.ValueKind!=JsonValueKind.Null ? v.EnumerateArray().Select(x=>parse((x.ValueKind==JsonValueKind.String?x.GetString():null)??throw Invalid("Array values must be strings.",n))).Distinct().ToArray():null;
    /// <summary>
    /// Lower-case letters and digits in groups joined by single hyphens, 3 to 120 characters long.
    /// "my-model-1" passes, while "ab", "a--b" and "My-Model" fail.
    /// </summary>
    private static string RequiredId(JsonElement e,string n){var v=RequiredString(e,n);if(!System.Text.RegularExpressions.Regex.IsMatch(v,"^[a-z0-9]+(?:-[a-z0-9]+)*$")||v.Length<3||v.Length>120)throw Invalid("The package ID is invalid.",n);return v;}
    /// <summary>
    /// Major.minor.patch without leading zeros, with optional pre-release and build parts.
    /// "1.2.3-beta.1+build.5" passes, while "1.2" and "01.2.3" fail.
    /// </summary>
    private static string RequiredVersion(JsonElement e,string n){var v=RequiredString(e,n);if(!System.Text.RegularExpressions.Regex.IsMatch(v,@"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$"))throw Invalid("The package version is not SemVer.",n);return v;}
    /// <summary>
    /// Invalid builds an exception for helpers to throw, and Fail builds a result for Read to
    /// return directly. Both use the SchemaInvalid code.
    /// </summary>
    private static ManifestException Invalid(string message,string? field=null)=>new(AiPackageManifestV1Error.SchemaInvalid,message,field); private static AiPackageManifestV1Result<AiPackageManifestV1> Fail(string message,string?field=null)=>AiPackageManifestV1Result<AiPackageManifestV1>.Fail(AiPackageManifestV1Error.SchemaInvalid,message,field);
    /// <summary>
    /// These switch maps compare exactly, so "Runtime" or "LLAMA.CPP" fail. Each unknown value
    /// reports its own key as the field.
    /// </summary>
    private static AiPackageTypeV1 PackageType(string x)=>x switch{"runtime"=>AiPackageTypeV1.Runtime,"model"=>AiPackageTypeV1.Model,"prompt-instructor"=>AiPackageTypeV1.PromptInstructor,_=>throw Invalid("packageType is invalid.","packageType")};
    private static AiRuntimeFamilyV1 RuntimeFamily(string x)=>x switch{"llama.cpp"=>AiRuntimeFamilyV1.LlamaCpp,"whisper.cpp"=>AiRuntimeFamilyV1.WhisperCpp,"stable-diffusion.cpp"=>AiRuntimeFamilyV1.StableDiffusionCpp,"acestep.cpp"=>AiRuntimeFamilyV1.AcestepCpp,"chatterbox"=>AiRuntimeFamilyV1.Chatterbox,_=>throw Invalid("runtimeFamily is invalid.","runtimeFamily")};
    private static AiModelTypeV1 ModelType(string x)=>x switch{"llm"=>AiModelTypeV1.Llm,"vision"=>AiModelTypeV1.Vision,"speech-to-text"=>AiModelTypeV1.SpeechToText,"image-generation"=>AiModelTypeV1.ImageGeneration,"music-generation"=>AiModelTypeV1.MusicGeneration,"text-to-speech"=>AiModelTypeV1.TextToSpeech,_=>throw Invalid("modelTypes contains an invalid value.","modelTypes")};
    private static AiPlatformV1 Platform(string x)=>x switch{"windows"=>AiPlatformV1.Windows,"linux"=>AiPlatformV1.Linux,"macos"=>AiPlatformV1.Macos,_=>throw Invalid("platform is invalid.","platform")};
    private static AiArchitectureV1 Architecture(string x)=>x switch{"x64"=>AiArchitectureV1.X64,"arm64"=>AiArchitectureV1.Arm64,_=>throw Invalid("architecture is invalid.","architecture")};
    private static AiRuntimeBackendV1 Backend(string x)=>x switch{"cpu"=>AiRuntimeBackendV1.Cpu,"cuda"=>AiRuntimeBackendV1.Cuda,"vulkan"=>AiRuntimeBackendV1.Vulkan,"rocm"=>AiRuntimeBackendV1.Rocm,"sycl"=>AiRuntimeBackendV1.Sycl,"metal"=>AiRuntimeBackendV1.Metal,_=>throw Invalid("backend is invalid.","backend")};
    private static AiPackageReleaseChannelV1 Channel(string x)=>x switch{"test"=>AiPackageReleaseChannelV1.Test,"beta"=>AiPackageReleaseChannelV1.Beta,"stable"=>AiPackageReleaseChannelV1.Stable,_=>throw Invalid("releaseChannel is invalid.","releaseChannel")};
    private static AiPackageLifecycleStatusV1 Lifecycle(string x)=>x switch{"active"=>AiPackageLifecycleStatusV1.Active,"deprecated"=>AiPackageLifecycleStatusV1.Deprecated,"revoked"=>AiPackageLifecycleStatusV1.Revoked,_=>throw Invalid("lifecycleStatus is invalid.","lifecycleStatus")};
    private static AiRecommendationTierV1 Tier(string x)=>x switch{"preferred"=>AiRecommendationTierV1.Preferred,"alternative"=>AiRecommendationTierV1.Alternative,"specialized"=>AiRecommendationTierV1.Specialized,_=>throw Invalid("recommendationTier is invalid.","recommendationTier")};
    /// <summary>
    /// Roles not checked by ValidateByType, such as tokenizer or config, are accepted for any
    /// package type.
    /// </summary>
    private static AiPackageFileRoleV1 FileRole(string x)=>x switch{"entrypoint"=>AiPackageFileRoleV1.Entrypoint,"model"=>AiPackageFileRoleV1.Model,"vision-projector"=>AiPackageFileRoleV1.VisionProjector,"text-encoder"=>AiPackageFileRoleV1.TextEncoder,"vae"=>AiPackageFileRoleV1.Vae,"tokenizer"=>AiPackageFileRoleV1.Tokenizer,"library"=>AiPackageFileRoleV1.Library,"dependency"=>AiPackageFileRoleV1.Dependency,"prompt-instructor"=>AiPackageFileRoleV1.PromptInstructor,"config"=>AiPackageFileRoleV1.Config,"auxiliary"=>AiPackageFileRoleV1.Auxiliary,_=>throw Invalid("files.role is invalid.","files.role")};

    /// <summary>
    /// Carries an error code and field name out of the parsing helpers, so Read's catch can build a
    /// failure result without passing results through every call.
    /// </summary>
    private sealed class ManifestException(AiPackageManifestV1Error code,string message,string? field):Exception(message)
    {
        public AiPackageManifestV1Error Code{get;}=code;
        public string? Field{get;}=field;
    }
}
