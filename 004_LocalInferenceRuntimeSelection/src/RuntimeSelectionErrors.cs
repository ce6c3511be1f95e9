namespace LocalInference.RuntimeSelection;

/// <summary>Base exception for deterministic runtime-selection failures.</summary>
public class RuntimeSelectionException : Exception
{
    /// <summary>Initializes an exception.</summary>
    public RuntimeSelectionException(string message) : base(message) { }
}

/// <summary>Thrown when runtime selection is attempted with an invalid policy document.</summary>
public sealed class InvalidPolicyDocumentException : RuntimeSelectionException
{
    /// <summary>Initializes an exception.</summary>
    public InvalidPolicyDocumentException(string message) : base(message) { }
}

/// <summary>Thrown when a required schema version is unsupported.</summary>
public sealed class UnsupportedSchemaVersionException : RuntimeSelectionException
{
    /// <summary>Initializes an exception.</summary>
    public UnsupportedSchemaVersionException(int version) :
        base($"Unsupported schema version: {version}.") { }
}

/// <summary>Thrown for unsafe or malformed policy conditions.</summary>
public sealed class ConditionEvaluationException : RuntimeSelectionException
{
    /// <summary>Initializes an exception.</summary>
    public ConditionEvaluationException(string message) : base(message) { }
}

/// <summary>Thrown when hardware matching is ambiguous.</summary>
public sealed class AmbiguousHardwareMatchException : RuntimeSelectionException
{
    /// <summary>Initializes an exception.</summary>
    public AmbiguousHardwareMatchException(string message) : base(message) { }
}

/// <summary>Thrown when a generic policy cannot be resolved without arbitrary tie-breaking.</summary>
public sealed class ResolverConflictException : RuntimeSelectionException
{
    /// <summary>Initializes an exception.</summary>
    public ResolverConflictException(string message) : base(message) { }
}
