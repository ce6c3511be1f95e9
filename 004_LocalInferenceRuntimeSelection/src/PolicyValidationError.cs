namespace LocalInference.RuntimeSelection;

/// <summary>Describes one structural or semantic policy validation problem.</summary>
public sealed record PolicyValidationError(string Path, string Code, string Message);
