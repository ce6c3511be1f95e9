using NorraVio.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Repositories;
using NorraVio.Tests.App.Ai;
using NorraVio.Tests.App.Data;
using NorraVio.WinUI.Composition;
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
        TestMachineAiConfiguration.IsolateDataRoot();
        using var db = new TeachingDatabase();
        var collection = new ServiceCollection().AddSoldeRenServices(db.DatabasePath);
        collection.AddSingleton<IStudentDataProtector>(new PassThroughStudentDataProtector());
        using var services = collection.BuildServiceProvider();
        var viewModel = services.GetRequiredService<MaterialViewModel>();
        viewModel.Subject = "Mathematics";
        viewModel.Topic = "Fractions";
        viewModel.GeneratedDraft = "1. Half of 8 is _____.\n2. A quarter of 8 is _____.";

        var savedId = await viewModel.SaveMaterialAsync();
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
}
