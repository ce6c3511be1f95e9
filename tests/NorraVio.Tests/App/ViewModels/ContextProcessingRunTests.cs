/*
 * Takes files into the Context Manager through FileIntakeService and processes them with the
 * panel's own calls, then checks the stored or shown text. The files are a text file on the
 * default target, an image sent to vision through a llama server set up in the test, and a
 * student-work file that Evaluation extracts after the Context Manager has processed it.
 */
using NorraVio.Repositories;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>
/// Files and images taken into the Context Manager as the shell and the Evaluation
/// page take them in, then processed as the panel runs it, reach their text.
/// </summary>
public sealed class ContextProcessingRunTests
{
    [Fact]
    public async Task DroppedTextFile_ProcessedFromThePanel_EndsProcessedWithItsTextStored()
    {
        using var app = new AppServices();
        var file = Path.Combine(app.Root, "rivers.txt");
        File.WriteAllText(file, "The Danube crosses ten countries on its way to the Black Sea.");
        var contextManager = app.Get<ContextManagerViewModel>();
        var target = contextManager.GetDefaultAddTarget();
        // The imported item becomes SelectedItem, which the next call activates or processes.
        contextManager.AddContextItemsToTarget(await app.Get<FileIntakeService>().ImportPathsAsync([file], target), target);

        await contextManager.ActivateOrProcessSelectedItemAsync();

        // The row is read back from the repository, so the check covers the stored state and not
        // only the view model's copy.
        var stored = app.Get<ContextItemRepository>().GetByIdsWithData([contextManager.SelectedItem!.Id]).Single();
        Assert.Equal(ContextProcessingState.Processed, stored.ProcessingState);
        Assert.Contains("Danube crosses ten countries", stored.ExtractedText);
    }

    [Fact]
    public async Task ImageSentToVision_ReachesTheLlamaServerAndEndsWithATranscript()
    {
        using var app = new AppServices(withLlamaServer: true);
        var settings = app.Get<IMachineAiConfigurationService>().Current.LlamaCppSettings;
        // Vision reuses the default model file plus a created mmproj file. Image support is
        // switched on before setup verifies the settings.
        settings.VisionModelPath = settings.DefaultModelPath;
        settings.MmprojPath = LlamaServerStandInProcess.CreateModelFile(Path.Combine(app.Root, "Models"), "mmproj.gguf");
        settings.SupportsImageUnderstanding = true;
        var setup = await app.Get<TextAiSetupService>().VerifyAndUseLocalAsync(
            settings.ExecutablePath, [new TextAiModelAssignment("Standard", settings.DefaultModelPath)], MachineAiRuntimeMode.Manual, llamaCppSettings: settings);
        Assert.True(setup.Success, setup.Message);
        var image = Path.Combine(app.Root, "board.png");
        // A small PNG is written from inline bytes so that intake treats the file as an image.
        File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        var contextManager = app.Get<ContextManagerViewModel>();
        var target = contextManager.GetDefaultAddTarget();
        contextManager.AddContextItemsToTarget(await app.Get<FileIntakeService>().ImportPathsAsync([image], target), target);
        var item = contextManager.SelectedItem!;

        // The status text serves as the assert message, so a refused run shows why.
        Assert.True(await contextManager.ProcessTeacherImageWholePageAsync(item), contextManager.StatusText);

        Assert.False(string.IsNullOrWhiteSpace(item.TranscriptText));
        Assert.True(item.RequiresTeacherReview);
        Assert.True((await app.Get<ILlamaCppRuntimeService>().GetStatusAsync()).IsOwnedProcess);
    }

    [Fact]
    public async Task StudentWorkTextFile_ProcessedInTheContextManager_HasItsTextExtractedInEvaluation()
    {
        using var app = new AppServices();
        var file = Path.Combine(app.Root, "essay.txt");
        File.WriteAllText(file, "My summer holiday was spent at the seaside with my grandmother.");
        var evaluation = app.Get<EvaluationStudioViewModel>();
        var contextManager = app.Get<ContextManagerViewModel>();
        // The item is made with Evaluation's StudentWork target, then registered with the Context
        // Manager and put in the slot. Processing runs in the Context Manager before Evaluation's
        // extraction, which must then report Completed with the file's text.
        var item = (await app.Get<FileIntakeService>().ImportPathsAsync([file], evaluation.CreateContextTargetForSlot("StudentWork"))).Single();
        contextManager.RegisterContextItem(item);
        evaluation.AssignContextItemToSlot("StudentWork", item);
        await contextManager.ActivateOrProcessSelectedItemAsync();

        await evaluation.ExtractTextForSelectedStudentWorkAsync();

        Assert.Equal("Completed", evaluation.SelectedStudentWorkItem!.TextExtractionStatus);
        Assert.Contains("spent at the seaside", evaluation.SelectedStudentWorkOriginalText);
    }
}
