namespace NorraVio.Models;

/// <summary>
/// Where a configured local path came from. Empty is the zero value, so a blank path read from old
/// settings carries no source.
/// </summary>
public enum LocalPathSource
{
    Empty,
    InheritedFromStandardFolder,
    ManagedRepository,
    ManualOverride,
    ExplicitPath,
    UserSelected
}
