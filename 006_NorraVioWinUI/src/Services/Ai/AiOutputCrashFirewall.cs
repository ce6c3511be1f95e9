/*
 * Decides which exceptions raised while processing AI output count as non-fatal, and stamps a
 * debug snapshot with the firewall stage, the exception type and a fixed user-facing message.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public static class AiOutputCrashFirewall
{
    public const string FriendlyMessage = "AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.";

    /// <summary>
    /// Type patterns also match derived types, so ArgumentNullException, for example, counts
    /// through ArgumentException.
    /// </summary>
    public static bool IsNonFatalAiOutputProcessingException(Exception ex) =>
        ex is JsonException
            or NotSupportedException
            or ArgumentException
            or InvalidOperationException
            or FormatException
            or RegexMatchTimeoutException
            or IndexOutOfRangeException;

    /// <summary>
    /// Does nothing for a null snapshot. It records only the exception type name and overwrites any
    /// earlier error message.
    /// </summary>
    public static void Mark(AiDebugSnapshot? snapshot, Exception ex, string stage, bool rawOutputPreserved)
    {
        if (snapshot is null) return;
        snapshot.AiOutputCrashFirewallTriggered = true;
        snapshot.AiOutputCrashFirewallExceptionType = ex.GetType().Name;
        snapshot.AiOutputCrashFirewallStage = stage;
        snapshot.RawOutputPreserved = rawOutputPreserved;
        snapshot.ErrorKind = AiErrorKind.InvalidResponse;
        snapshot.ErrorMessage = FriendlyMessage;
    }
}
