/*
 * Defines result enums for port probes and process inspection, and P/Invoke declarations for
 * kernel32 and iphlpapi. These let callers open, inspect, wait on and terminate processes, place
 * them in job objects, and read the TCP table. Handles come back as SafeProcessHandle or
 * SafeFileHandle, so they are released when disposed. The kernel32 imports set SetLastError, so
 * the Win32 error can be read after a failed call. GetExtendedTcpTable does not set it and returns
 * its error code directly instead.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Occupied is the zero value, so an unset result reads as Occupied.
/// </summary>
public enum RuntimePortProbeResult
{
    Occupied,
    Free,
    TimedOut
}

/// <summary>
/// Separates access denial and an exited process from every other failure to inspect a process.
/// </summary>
public enum ProcessInspectionResultKind
{
    Success,
    AccessDenied,
    Exited,
    OtherFailure
}

internal static class Native
{
    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    internal static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes", SetLastError = true)]
    internal static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageName", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, System.Text.StringBuilder image, ref int size);

    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject", SetLastError = true)]
    internal static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
    internal static extern bool TerminateProcess(SafeProcessHandle process, uint code);

    [DllImport("kernel32.dll", EntryPoint = "CreateJobObject", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateJobObject(nint attributes, string? name);

    [DllImport("kernel32.dll", EntryPoint = "SetInformationJobObject", SetLastError = true)]
    internal static extern bool SetInformationJobObject(SafeFileHandle job, int infoClass, ref LlamaProcessJob.JobExtendedLimits info, int length);

    [DllImport("kernel32.dll", EntryPoint = "AssignProcessToJobObject", SetLastError = true)]
    internal static extern bool AssignProcessToJobObject(SafeFileHandle job, SafeProcessHandle process);

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
    internal static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int family, int tableClass, uint reserved);
}
