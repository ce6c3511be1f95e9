/*
 * Exercises MaterialViewModel in two ways. The first builds services with AddSoldeRenServices on a
 * teaching database file and saves a draft and then a copy. The second uses AppServices with a
 * llama server, reopens a saved material the way its wizard page does, and generates from it.
 */
using NorraVio.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Repositories;
using NorraVio.Tests.App.Ai;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Composition;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.ViewModels;

/// <summary>The material wizard's view model as WinUIServiceRegistry wires it, on a teaching database file.</summary>
public sealed class MaterialViewModelTests
{
    [Fact]
    public async Task SavingADraftAndSavingACopy_StoresTwoMaterialsThatReload()
    {
        // This runs before the collection is built, so the services start on an isolated data
        // root.
        TestMachineAiConfiguration.IsolateDataRoot();
        using var db = new TeachingDatabase();
        var collection = new ServiceCollection().AddSoldeRenServices(db.DatabasePath);
        // Added after AddSoldeRenServices, this is the registration GetRequiredService returns,
        // since the last registration wins for a single resolve.
        collection.AddSingleton<IStudentDataProtector>(new PassThroughStudentDataProtector());
        using var services = collection.BuildServiceProvider();
        var viewModel = services.GetRequiredService<MaterialViewModel>();
        viewModel.Subject = "Mathematics";
        viewModel.Topic = "Fractions";
        viewModel.GeneratedDraft = "1. Half of 8 is _____.\n2. A quarter of 8 is _____.";

        var savedId = await viewModel.SaveMaterialAsync();
        // A copy saved after the draft gets its own id and a different title while keeping the
        // same content.
        var copyId = await viewModel.SaveAsCopyAsync();

        Assert.False(string.IsNullOrEmpty(savedId), viewModel.StatusText);
        Assert.False(string.IsNullOrEmpty(copyId), viewModel.StatusText);
        Assert.NotEqual(savedId, copyId);
        var materials = services.GetRequiredService<MaterialRepository>();
        var saved = materials.GetById(savedId!);
        var copy = materials.GetById(copyId!);
        Assert.NotNull(saved);
        Assert.NotNull(copy);
        Assert.Contains("Half of 8", saved.Content);
        Assert.Contains("Half of 8", copy.Content);
        Assert.NotEqual(saved.Title, copy.Title);
    }

    [Fact]
    public async Task AMaterialOpenedFromTheLibrary_ResolvesItsWizardAndGenerates()
    {
        using var app = new AppServices(withLlamaServer: true);
        var author = app.Get<MaterialViewModel>();
        author.Subject = "Mathematics";
        author.Topic = "Fractions";
        author.GeneratedDraft = "1. Half of 8 is _____.";
        // The id returned by the save goes into the parameter, and openAsCopy false opens that row
        // itself.
        var parameter = MaterialWizardNavigationParameter.ForSavedMaterial((await author.SaveMaterialAsync())!, openAsCopy: false);
        var viewModel = app.Get<MaterialViewModel>();

        // What MaterialWizardPage does with the parameter on navigation and on load.
        Assert.True(MaterialRouteId.TryCreate(parameter.RouteId?.Value ?? parameter.LiveWizardId ?? parameter.WizardId, out var route));
        Assert.True(app.Get<IMaterialCapabilityRegistry>().TryResolveRoute(route, out var wizard));
        viewModel.ApplyNavigationParameter(parameter);
        viewModel.InitializeWizard(wizard);
        await viewModel.LoadContextAsync(parameter);
        // Edit mode is asked for only when the parameter requests editing and not a copy.
        // SavedMaterialId must then equal the opened material's id.
        await viewModel.LoadSavedMaterialAsync(parameter.MaterialId, parameter.OpenForEdit && !parameter.OpenAsCopy);
        Assert.Equal(parameter.MaterialId, viewModel.SavedMaterialId);
        // Generating from the reopened material must resolve its wizard capability and yield
        // sectioned text.
        await viewModel.GenerateMaterialCommand.ExecuteAsync();

        Assert.True(viewModel.IsMaterialCapabilityResolved);
        Assert.StartsWith("Generated sectioned plain-text material.", viewModel.StatusText);
    }
}
