/*
 * Carries the answers a user gives during startup personalization: name, location, school type,
 * chosen subjects, and whether to create starter classrooms.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Startup;

public sealed record PersonalizationRequest
{
    /// <summary>
    /// Falls back to "Teacher" when no name is supplied.
    /// </summary>
    public string DisplayName { get; init; } = "Teacher";
    public string CountryCode { get; init; } = string.Empty;
    public string RegionCode { get; init; } = string.Empty;
    public string CountryName { get; init; } = string.Empty;
    public string RegionName { get; init; } = string.Empty;
    public string SchoolType { get; init; } = string.Empty;
    public IReadOnlyList<string> SubjectIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Starter classrooms are not created unless this is set to true.
    /// </summary>
    public bool CreateStarterClassrooms { get; init; }
}
