/*
 * Declares the P/Invoke entry for WindowsAppRuntime_EnsureIsLoaded in
 * Microsoft.WindowsAppRuntime.dll, which hands its int result back to managed callers.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded")]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
