/*
 * Maps free-form processing-mode strings to canonical mode names and answers policy questions
 * about them. Every query normalizes its input first, so null, unknown or differently cased modes
 * are judged as "LocalHttpApi".
 */
using System;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Policy helpers for resolving AI processing modes.
/// Does not own persistence or contain UI logic.
/// </summary>
public sealed class AiProcessingPolicyService
{
    /// <summary>
    /// Matching ignores case, so "privateapi" becomes "PrivateApi"; null, empty or unrecognized
    /// input such as "foo" falls back to "LocalHttpApi".
    /// </summary>
    public string NormalizeMode(string? mode)
    {
        if (string.Equals(mode, "ControlledLocalRunner", StringComparison.OrdinalIgnoreCase))
            return "ControlledLocalRunner";

        if (string.Equals(mode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase))
            return "ControlledLlamaCppServer";

        if (string.Equals(mode, "SoldeRenCloudService", StringComparison.OrdinalIgnoreCase))
            return "SoldeRenCloudService";

        if (string.Equals(mode, "PrivateApi", StringComparison.OrdinalIgnoreCase))
            return "PrivateApi";

        return "LocalHttpApi";
    }

    public bool IsPrivacyPassRequiredForStudentData()
    {
        return true;
    }

    /// <summary>
    /// Every arm, including the default, returns true, so the result is the same for any mode.
    /// </summary>
    public bool IsPrivacyPassMandatoryForMode(string? mode)
    {
        return NormalizeMode(mode) switch
        {
            "LocalHttpApi" => true,
            "SoldeRenCloudService" => true,
            "PrivateApi" => true,
            "ControlledLocalRunner" => true,
            "ControlledLlamaCppServer" => true,
            _ => true
        };
    }

    /// <summary>
    /// Only LocalHttpApi and ControlledLlamaCppServer qualify; an unknown mode also qualifies
    /// because it normalizes to LocalHttpApi.
    /// </summary>
    public bool IsOperationalInCurrentBuild(string? mode)
    {
        var normalized = NormalizeMode(mode);

        return normalized is "LocalHttpApi" or "ControlledLlamaCppServer";
    }

    /// <summary>
    /// The two Controlled modes are the only non-API ones, and unknown input counts as API-based
    /// through the fallback.
    /// </summary>
    public bool IsApiBasedMode(string? mode)
    {
        var normalized = NormalizeMode(mode);

        return normalized is "LocalHttpApi" or "SoldeRenCloudService" or "PrivateApi";
    }
}
