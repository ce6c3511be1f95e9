/*
 * Runs a process query and turns its exceptions into a ProcessInspectionResult kind; it also
 * formats one-line diagnostics for process access. Inspect maps Win32 error codes,
 * InvalidOperationException and ArgumentException onto Exited, AccessDenied or OtherFailure.
 * Callers can then branch on a kind instead of catching exceptions.
 */
using System;
using System.Globalization;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public static class ProcessInspectionBoundary
{
    private const int Win32AccessDenied = 5;
    private const int Win32InvalidHandle = 6;
    private const int Win32InvalidParameter = 87;
    private const int Win32NotFound = 1168;

    public static string FormatDiagnostic(
        string operation,
        int? pid,
        string? name,
        string ownedByTai,
        string requestedOperation,
        string result,
        int? nativeError,
        string? failureType = null)
    {
        // Missing values print as placeholders. A null pid, a blank name or a null nativeError
        // give pid=unknown, name=unknown and nativeError=none.
        return $"[ProcessAccess] operation={operation}; pid={pid?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}; "
            + $"name={(string.IsNullOrWhiteSpace(name) ? "unknown" : name)}; ownedByTai={ownedByTai}; "
            + $"requestedOperation={requestedOperation}; result={result}; "
            + $"nativeError={nativeError?.ToString(CultureInfo.InvariantCulture) ?? "none"}; "
            + $"failureType={failureType ?? "none"}";
    }

    public static ProcessInspectionResult<T> Inspect<T>(Func<T> inspect)
    {
        ArgumentNullException.ThrowIfNull(inspect);

        try
        {
            return new ProcessInspectionResult<T>(
                ProcessInspectionResultKind.Success,
                inspect());
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Access denied maps to AccessDenied. Invalid handle, invalid parameter and not found
            // are read as the process having exited. Any other code becomes OtherFailure, and the
            // result keeps the code number.
            var kind = exception.NativeErrorCode switch
            {
                Win32AccessDenied => ProcessInspectionResultKind.AccessDenied,
                Win32InvalidHandle or Win32InvalidParameter or Win32NotFound =>
                    ProcessInspectionResultKind.Exited,
                _ => ProcessInspectionResultKind.OtherFailure
            };
            return new ProcessInspectionResult<T>(kind, NativeError: exception.NativeErrorCode);
        }
        catch (InvalidOperationException)
        {
            return new ProcessInspectionResult<T>(ProcessInspectionResultKind.Exited);
        }
        catch (ArgumentException)
        {
            return new ProcessInspectionResult<T>(ProcessInspectionResultKind.Exited);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException)
        {
            return new ProcessInspectionResult<T>(
                ProcessInspectionResultKind.OtherFailure,
                FailureType: exception.GetType().Name);
        }
    }
}
