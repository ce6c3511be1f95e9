/*
 * Handles two startup jobs for the AI runtime: command-line diagnostic runs and background
 * warm-up. ParseDiagnosticCommand maps launch flags to a command. RunDiagnosticCommandAsync
 * attaches to the parent console and runs either a package audit export or a shadow-mode runtime
 * selection followed by an evidence export. It reports each outcome through CompleteAsync to the
 * console, the trace listeners and the runtime log. QueueWarmLoadIfConfigured skips all work when
 * a diagnostic flag is present; otherwise it starts an unawaited task that detects devices,
 * warm-loads the default model and runs the shadow selection, as the settings allow.
 */
using System.Runtime.InteropServices;
using NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Success is false both when no command was requested and when a run failed. On failure,
/// FailureStage, ExceptionType and Message carry the details; on success, OutputPath holds the
/// exported file.
/// </summary>
public sealed record RuntimeSelectionDiagnosticCommandResult(
    RuntimeSelectionDiagnosticCommand Command,
    bool Success,
    string? OutputPath = null,
    RuntimeSelectionFailureStage? FailureStage = null,
    string? ExceptionType = null,
    string? Message = null);

public sealed class AiRuntimeStartupService(
    IMachineAiConfigurationService machineConfiguration,
    IModelRuntimeService modelRuntimeService,
    ILlamaCppRuntimeService llamaCppRuntimeService,
    IRuntimeLoggingService loggingService,
    RuntimeSelectionShadowModeService runtimeSelectionShadow,
    RuntimeSelectionEvidenceExportService runtimeSelectionEvidence)
{
    /// <summary>
    /// When passed to AttachConsole, this value (ATTACH_PARENT_PROCESS in the Win32 API) requests
    /// the console of the process that launched this one.
    /// </summary>
    private const uint AttachParentProcess = 0xFFFFFFFF;
    private readonly IMachineAiConfigurationService _machineConfiguration = machineConfiguration;
    private readonly IModelRuntimeService _modelRuntimeService = modelRuntimeService;
    private readonly ILlamaCppRuntimeService _llamaCppRuntimeService = llamaCppRuntimeService;
    private readonly IRuntimeLoggingService _loggingService = loggingService;
    private readonly RuntimeSelectionShadowModeService _runtimeSelectionShadow = runtimeSelectionShadow;
    private readonly RuntimeSelectionEvidenceExportService _runtimeSelectionEvidence = runtimeSelectionEvidence;

    public static RuntimeSelectionDiagnosticCommand ParseDiagnosticCommand(IEnumerable<string> arguments)
    {
        var array = arguments.ToArray();
        // Evidence is checked first, so when both flags are given the evidence command wins.
        // Matching ignores case, and a flag's position among the arguments doesn't matter.
        if (array.Any(x => string.Equals(x, "--runtime-selection-evidence", StringComparison.OrdinalIgnoreCase)))
        {
            return RuntimeSelectionDiagnosticCommand.Evidence;
        }

        if (array.Any(x => string.Equals(x, "--runtime-selection-package-audit", StringComparison.OrdinalIgnoreCase)))
        {
            return RuntimeSelectionDiagnosticCommand.PackageAudit;
        }

        return RuntimeSelectionDiagnosticCommand.None;
    }

    public async Task<RuntimeSelectionDiagnosticCommandResult> RunDiagnosticCommandAsync(
        RuntimeSelectionDiagnosticCommand command,
        CancellationToken ct = default)
    {
        // Returns before attaching a console and without writing anything to the log.
        if (command == RuntimeSelectionDiagnosticCommand.None)
        {
            return new RuntimeSelectionDiagnosticCommandResult(
                command,
                false,
                Message: "No RuntimeSelection diagnostic command was requested.");
        }

        // Attaching lets Console.WriteLine in CompleteAsync reach the terminal that started the
        // app. If there is no such terminal, the call fails quietly and the output still goes to
        // trace and the log.
        TryAttachParentConsole();
        try
        {
            if (command == RuntimeSelectionDiagnosticCommand.PackageAudit)
            {
                var packagePath = await _runtimeSelectionEvidence.ExportPackageAuditAsync("runtime-selection-package-audit.json", ct).ConfigureAwait(false);
                return await CompleteAsync(
                    new RuntimeSelectionDiagnosticCommandResult(command, true, packagePath),
                    "RuntimeSelection package audit completed:" + Environment.NewLine + packagePath).ConfigureAwait(false);
            }

            // A failed observation is reported from its own fields instead of being thrown, so it
            // bypasses the catch block and the provider-error log.
            var observation = await _runtimeSelectionShadow.RunAsync(ct).ConfigureAwait(false);
            if (!observation.Success)
            {
                var failure = new RuntimeSelectionDiagnosticCommandResult(
                    command,
                    false,
                    FailureStage: observation.FailureStage,
                    ExceptionType: observation.ExceptionType,
                    Message: observation.Message);
                return await CompleteAsync(
                    failure,
                    $"RuntimeSelection evidence failed: stage={observation.FailureStage}; exception={observation.ExceptionType}").ConfigureAwait(false);
            }

            var path = await _runtimeSelectionEvidence.ExportCurrentAsync(observation, "runtime-selection-evidence-v2.json", ct).ConfigureAwait(false);
            return await CompleteAsync(
                new RuntimeSelectionDiagnosticCommandResult(command, true, path),
                "RuntimeSelection evidence export completed:" + Environment.NewLine + path).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through the caller's token is rethrown. An
            // OperationCanceledException from any other source falls through to the general
            // handler and becomes a failure result.
            throw;
        }
        catch (Exception exception)
        {
            // The fallback stage passed to Stage follows the command: PackageInspect for the
            // audit, CommandLine for evidence.
            var stage = RuntimeSelectionExceptionDiagnostics.Stage(
                exception,
                command == RuntimeSelectionDiagnosticCommand.PackageAudit
                    ? RuntimeSelectionFailureStage.PackageInspect
                    : RuntimeSelectionFailureStage.CommandLine);
            var root = RuntimeSelectionExceptionDiagnostics.Root(exception);
            // The full technical text goes to the provider-error log, which ignores the logging
            // flags. The returned result carries only the root exception's type name and a
            // compacted message.
            await _loggingService.LogProviderErrorAsync(
                "RuntimeSelectionDiagnosticCommand",
                RuntimeSelectionExceptionDiagnostics.Technical(stage, exception)).ConfigureAwait(false);
            var failed = new RuntimeSelectionDiagnosticCommandResult(
                command,
                false,
                FailureStage: stage,
                ExceptionType: root.GetType().Name,
                Message: RuntimeSelectionExceptionDiagnostics.CompactMessage(exception, 512));
            return await CompleteAsync(
                failed,
                $"RuntimeSelection diagnostic failed: stage={stage}; exception={root.GetType().Name}").ConfigureAwait(false);
        }
    }

    public void QueueWarmLoadIfConfigured()
    {
        // Nothing is queued until the configuration is loaded, because the mode and settings below
        // come from it.
        if (!_machineConfiguration.IsInitialized)
        {
            return;
        }

        // A launch with a diagnostic flag is handled by RunDiagnosticCommandAsync, so this path
        // starts no device detection, model loading or shadow run for it.
        if (ParseDiagnosticCommand(Environment.GetCommandLineArgs()) != RuntimeSelectionDiagnosticCommand.None)
        {
            return;
        }

        var runtimeProjection = _machineConfiguration.Current.CreateRuntimeProjection();
        var settings = runtimeProjection.LlamaCppSettings.Normalize();
        var mode = runtimeProjection.AiProcessingMode;
        var controlledMode = string.Equals(
            mode,
            "ControlledLlamaCppServer",
            StringComparison.OrdinalIgnoreCase);
        // For example, mode "LocalHttpApi" with Enabled false and an ExecutablePath set requests
        // detection but not warm load, so the task detects devices and runs the shadow selection.
        // Controlled mode with WarmLoadDefaultModel true requests both.
        var deviceDetectionRequested = controlledMode ||
            settings.Enabled ||
            !string.IsNullOrWhiteSpace(settings.ExecutablePath);
        var shouldWarmLoad = controlledMode && settings.WarmLoadDefaultModel;
        // Work is queued if either condition holds, and the shadow selection runs in both cases.
        if (!deviceDetectionRequested && !shouldWarmLoad)
        {
            return;
        }

        // The task is not awaited: the caller returns at once, and failures inside reach only the
        // provider-error log.
        _ = Task.Run(async () =>
        {
            try
            {
                // The token comes from the application generation lifetime instead of a caller
                // token, and the scope is disposed when the task ends.
                using var lifetime = AiGenerationLifetime.Application.Begin(CancellationToken.None);
                // Detection itself needs an executable path, even when deviceDetectionRequested
                // was true only because of the mode or the Enabled flag.
                if (!string.IsNullOrWhiteSpace(settings.ExecutablePath))
                {
                    await _llamaCppRuntimeService.DetectDevicesAsync(settings, lifetime.Token);
                }

                if (shouldWarmLoad)
                {
                    await _modelRuntimeService.WarmLoadDefaultModelAsync(lifetime.Token);
                }

                // Steps are awaited in sequence, so the shadow selection starts only after
                // detection and warm load have finished.
                await _runtimeSelectionShadow.RunAsync(lifetime.Token);
            }
            catch (OperationCanceledException) when (AiGenerationLifetime.Application.ExitConfirmed)
            {
            }
            catch (Exception exception)
            {
                // Only the exception message is logged. Cancellation is logged here too, unless
                // application exit was confirmed.
                await _loggingService.LogProviderErrorAsync("StartupWarmLoad", exception.Message);
            }
        });
    }

    private async Task<RuntimeSelectionDiagnosticCommandResult> CompleteAsync(
        RuntimeSelectionDiagnosticCommandResult result,
        string message)
    {
        // The same text goes to the console, the trace listeners and the runtime log, and the log
        // write is dropped when runtime logging is disabled; the result is returned unchanged.
        Console.WriteLine(message);
        System.Diagnostics.Trace.WriteLine(message);
        await _loggingService.LogRuntimeEventAsync(message).ConfigureAwait(false);
        return result;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    private static void TryAttachParentConsole()
    {
        // On platforms other than Windows there is no kernel32, so the attach is skipped.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // A false return, for example when there is no parent console, is ignored, and a
            // missing library or entry point is swallowed below.
            _ = AttachConsole(AttachParentProcess);
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }
}
