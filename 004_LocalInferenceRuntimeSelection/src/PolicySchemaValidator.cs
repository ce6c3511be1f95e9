/*
 * Checks a JSON policy document of a named kind in stages and returns a result instead of
 * throwing: the kind must be in the registered set, the text must parse, schemaVersion must be
 * exactly 1, and then the document is evaluated against that kind's JSON Schema read from an
 * embedded resource. Each early stage that fails returns a single error. Schema failures are
 * gathered by walking the whole evaluation tree. Schemas are loaded on first use per kind and
 * cached for the process.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;

namespace LocalInference.RuntimeSelection;

/// <summary>Validates V1 policy JSON with the embedded JSON Schema artifacts.</summary>
public sealed class PolicySchemaValidator : IPolicySchemaValidator
{
    /// <summary>
    /// Lazy makes the resource load and parse run at most once for the entry GetOrAdd stores, even
    /// if two threads request the same kind at once. Because Lazy also keeps a factory exception, a
    /// kind whose resource fails to load fails again on every later call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<JsonSchema>> Schemas =
        new(StringComparer.Ordinal);
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    {
        "hardware-capabilities", "runtime-resolver", "runtime-overrides",
        "runtime-selection-policy-bundle", "hardware-snapshot",
        "workload-profile", "selection-result",
    };

    /// <inheritdoc />
    public PolicyValidationResult Validate(string documentKind, string json)
    {
        // Checking the kind first means LoadSchema is only ever asked for one of the listed names.
        if (!Kinds.Contains(documentKind))
        {
            return new(false, documentKind, null, new[]
            {
                new PolicyValidationError("$", "UnknownDocumentKind",
                    $"No V1 schema is registered for '{documentKind}'."),
            });
        }
        int? version = null;
        // A missing schemaVersion leaves version null. A non-object root or a non-integer
        // schemaVersion such as "1" can raise InvalidOperationException, which is reported as
        // InvalidJson too.
        try { version = JsonNode.Parse(json)?["schemaVersion"]?.GetValue<int>(); }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return new(false, documentKind, null, new[]
            {
                new PolicyValidationError("$", "InvalidJson", "The document is not valid JSON."),
            });
        }
        // Null prints as "missing", so schemaVersion 2 gives "Schema version '2' is unsupported."
        if (version != 1)
        {
            return new(false, documentKind, version, new[]
            {
                new PolicyValidationError("$.schemaVersion", "UnsupportedSchemaVersion",
                    $"Schema version '{version?.ToString() ?? "missing"}' is unsupported."),
            });
        }
        try
        {
            // The text is parsed a second time because the evaluator works on a JsonElement, not
            // on the JsonNode read above.
            JsonSchema schema = Schemas.GetOrAdd(documentKind, kind => new(() => LoadSchema(kind))).Value;
            using JsonDocument document = JsonDocument.Parse(json);
            EvaluationResults result = schema.Evaluate(document.RootElement,
                new EvaluationOptions { OutputFormat = OutputFormat.List });
            if (result.IsValid)
                return PolicyValidationResult.Valid(documentKind, version);
            // Each failed node gives one error per keyword message, or one generic SchemaViolation
            // if it has no messages. Record equality lets Distinct drop identical
            // path/code/message triples.
            PolicyValidationError[] errors = Flatten(result)
                .Where(r => !r.IsValid)
                .SelectMany(r => r.Errors is { Count: > 0 } errors
                    ? errors.Select(e => new PolicyValidationError(r.InstanceLocation.ToString(), e.Key, e.Value))
                    : new[] { new PolicyValidationError(r.InstanceLocation.ToString(),
                        "SchemaViolation", "Document does not satisfy the V1 schema.") })
                .Distinct()
                .ToArray();
            // The fallback guarantees that an invalid result never has an empty error list.
            return new(false, documentKind, version, errors.Length == 0 ? new[]
            {
                new PolicyValidationError("$", "SchemaViolation", "Document does not satisfy the V1 schema."),
            } : errors);
        }
        catch (Exception exception) when (exception is not RuntimeSelectionException)
        {
            // RuntimeSelectionException still propagates. Any other failure, such as Single
            // finding no matching schema resource, becomes this one error.
            return new(false, documentKind, version, new[]
            {
                new PolicyValidationError("$", "SchemaValidationFailure",
                    "The schema validator could not evaluate the document."),
            });
        }
    }

    private static JsonSchema LoadSchema(string documentKind)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // The match is by suffix, and Single throws if zero or several resource names end with the
        // kind's file name.
        string name = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith($"{documentKind}.schema.json", StringComparison.Ordinal));
        using Stream stream = assembly.GetManifestResourceStream(name)!;
        using StreamReader reader = new(stream);
        return JsonSchema.FromText(reader.ReadToEnd());
    }

    private static IEnumerable<EvaluationResults> Flatten(EvaluationResults result)
    {
        yield return result;
        // Leaf results may have null Details. Parents are yielded before their children.
        foreach (EvaluationResults child in result.Details ?? new List<EvaluationResults>())
        {
            foreach (EvaluationResults nested in Flatten(child))
                yield return nested;
        }
    }
}
