/*
 * Custom entry point that starts the WinUI application and writes a startup trace line around each
 * stage, so the log shows how far a failed launch got.
 */
using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace NorraVio.WinUI;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        StartupDiagnostics.Write("managed-main-entered");
        ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            StartupDiagnostics.Write("xaml-start-callback-entered");
            var dispatcherQueue = DispatcherQueue.GetForCurrentThread();
            // Installs a dispatcher-backed context so awaits in app code resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(dispatcherQueue));

            StartupDiagnostics.Write("app-construction-started");
            new App();
            StartupDiagnostics.Write("app-construction-completed");
        });
        // Runs only after Application.Start returns, when the XAML message loop has ended.
        StartupDiagnostics.Write("xaml-application-loop-returned");
    }
}
