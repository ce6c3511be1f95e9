/*
 * Loads the three built-in runtime-selection policy documents from the application directory,
 * schema-checks each raw JSON text, deserializes it, runs a semantic validator on each and returns
 * them together with their data versions. Any missing file or validation failure throws
 * InvalidPolicyDocumentException, so no partially valid policy is returned.
 */
using System; using System.IO; using System.Linq; using LocalInference.RuntimeSelection;
namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;
public sealed record BuiltInRuntimeSelectionPolicy(HardwareCapabilityRegistryDocument Hardware,RuntimeResolverDocument Resolver,RuntimeOverridesDocument Overrides,PolicyVersions Versions);
public sealed class RuntimeSelectionPolicyProvider {
 /// <summary>
 /// Load reads the results by position, so this order of hardware, resolver and overrides must stay
 /// fixed.
 /// </summary>
 static readonly (string,string)[] Files=[("hardware-capabilities.windows.v1.json","hardware-capabilities"),("llama-cpp.resolver.v1.json","runtime-resolver"),("llama-cpp.overrides.v1.json","runtime-overrides")];
 /// <summary>
 /// The nested WinUI path is tried first and the shorter RuntimeSelection path is used only when
 /// that directory is absent.
 /// </summary>
 public BuiltInRuntimeSelectionPolicy Load(){var root=Path.Combine(AppContext.BaseDirectory,"WinUI","Services","Ai","Runtime","RuntimeSelection","Policy","BuiltIn");if(!Directory.Exists(root)) root=Path.Combine(AppContext.BaseDirectory,"RuntimeSelection","Policy","BuiltIn");var docs=Files.Select(x=>Read(root,x.Item1,x.Item2)).ToArray();var h=RuntimeSelectionJson.Deserialize<HardwareCapabilityRegistryDocument>(docs[0]);var r=RuntimeSelectionJson.Deserialize<RuntimeResolverDocument>(docs[1]);var o=RuntimeSelectionJson.Deserialize<RuntimeOverridesDocument>(docs[2]);Validate(new HardwareCapabilitySemanticValidator().Validate(h));Validate(new RuntimeResolverSemanticValidator().Validate(r));Validate(new RuntimeOverridesSemanticValidator().Validate(o));return new(h,r,o,new(null,h.DataVersion,r.DataVersion,o.DataVersion));}
 static string Read(string root,string file,string kind){var p=Path.Combine(root,file);if(!File.Exists(p)) throw new InvalidPolicyDocumentException("Built-in policy file is missing: "+file);var json=File.ReadAllText(p);Validate(new PolicySchemaValidator().Validate(kind,json));return json;}
 /// <summary>
 /// The message lists at most the first four error codes.
 /// </summary>
 static void Validate(PolicyValidationResult result){if(!result.IsValid) throw new InvalidPolicyDocumentException(result.DocumentKind+": "+string.Join("; ",result.Errors.Take(4).Select(x=>x.Code)));}
}
