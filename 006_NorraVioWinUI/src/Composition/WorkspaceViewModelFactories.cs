/*
 * Creates view models that need a runtime id: each factory keeps the service it received by
 * constructor injection and combines it with the id passed to Create. Callers can therefore get a
 * view model for one Classroom, Sequence or Material without holding those services. The worksheet
 * factory resolves from the service provider instead, and the shell factory has no dependencies.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.ViewModels;
namespace NorraVio.WinUI.Composition
{
public sealed class ClassroomWorkspaceViewModelFactory
{
private readonly IWorkspaceFacade _workspaceFacade;
public ClassroomWorkspaceViewModelFactory(IWorkspaceFacade workspaceFacade){ _workspaceFacade=workspaceFacade; }
public ClassroomWorkspaceViewModel Create(string classroomId) => new(_workspaceFacade,classroomId);
}
public sealed class SequenceWorkspaceViewModelFactory
{
private readonly ISequenceFacade _sequenceFacade;
public SequenceWorkspaceViewModelFactory(ISequenceFacade sequenceFacade){ _sequenceFacade=sequenceFacade; }
public SequenceWorkspaceViewModel Create(string sequenceId) => new(_sequenceFacade,sequenceId);
}
public sealed class WorksheetViewModelFactory
{
private readonly IServiceProvider _services;
public WorksheetViewModelFactory(IServiceProvider services){ _services=services; }
/// <summary>
/// The lifetime follows the container registration: a transient registration yields a new instance
/// per call. GetRequiredService throws when WorksheetViewModel is not registered.
/// </summary>
public WorksheetViewModel Create() => _services.GetRequiredService<WorksheetViewModel>();
}
public sealed class MaterialViewModelFactory
{
private readonly IMaterialFacade _materialFacade;
public MaterialViewModelFactory(IMaterialFacade materialFacade){ _materialFacade=materialFacade; }
public MaterialViewModel Create(string materialId) => new(_materialFacade,materialId,null);
}
public sealed class ShellViewModelFactory
{
public ShellViewModel Create() => new();
}
}
