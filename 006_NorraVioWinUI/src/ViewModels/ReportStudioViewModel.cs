/*
 * Backs the report studio landing screen. The constructor fills Cards once from the registry's
 * launchable report types. LoadProjects rebuilds SavedProjects as flat display rows for every
 * stored project, resolving each type name through the registry and each classroom name through
 * the classroom repository. Timestamps are converted to local time for display.
 */
using System.Collections.ObjectModel;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.Reports;

namespace NorraVio.WinUI.ViewModels;
using Models = NorraVio.Models;

public sealed class ReportTypeCardViewModel
{
    public required ReportTypeDescriptor Descriptor { get; init; }
    public Models.ReportType Type => Descriptor.Type;
    public string DisplayName => Descriptor.DisplayName;
    public string Description => Descriptor.Description;
    public bool CanOpen => Descriptor.IsLaunchable;
    /// <summary>
    /// The label follows the descriptor's IsLaunchable flag.
    /// </summary>
    public string AvailabilityText => CanOpen ? "Ready to start" : "Unavailable";
}

public sealed class ReportProjectListItem
{
    public required string Id { get; init; }
    public required string Type { get; init; }
    /// <summary>
    /// Keeps the enum beside the display string Type, for code that needs the actual report type
    /// rather than its label.
    /// </summary>
    public Models.ReportType TypeIdentity { get; init; }
    public required string Title { get; init; }
    public required string Classroom { get; init; }
    public required string Status { get; init; }
    public required string Updated { get; init; }
}

public sealed class ReportStudioViewModel : ViewModelBase
{
    private readonly IReportTypeRegistry _registry;
    private readonly ReportProjectRepository _projects;
    private readonly ClassroomRepository _classrooms;

    public ObservableCollection<ReportTypeCardViewModel> Cards { get; } = new();
    public ObservableCollection<ReportProjectListItem> SavedProjects { get; } = new();

    public ReportStudioViewModel(IReportTypeRegistry registry, ReportProjectRepository projects, ClassroomRepository classrooms)
    {
        _registry = registry;
        _projects = projects;
        _classrooms = classrooms;
        // Cards are filled only here, so later registry changes are not reflected.
        foreach (var descriptor in registry.GetLaunchable())
            Cards.Add(new ReportTypeCardViewModel { Descriptor = descriptor });
    }

    public void LoadProjects()
    {
        SavedProjects.Clear();
        foreach (var project in _projects.GetAll())
        {
            // A single Generated, Reviewed or Edited entry is enough. For example, 1 of 30
            // students generated shows "Generated", while a project with no entries shows "Draft".
            bool generated = project.StudentEntries.Exists(entry =>
                entry.GenerationStatus is Models.ReportGenerationStatus.Generated or
                Models.ReportGenerationStatus.Reviewed or Models.ReportGenerationStatus.Edited);
            SavedProjects.Add(new ReportProjectListItem
            {
                Id = project.Id,
                Type = _registry.GetRequired(project.ReportType).DisplayName,
                TypeIdentity = project.ReportType,
                Title = project.Title,
                Classroom = _classrooms.GetById(project.ClassroomId)?.Name ?? "Classroom unavailable",
                Status = generated ? "Generated" : "Draft",
                Updated = project.UpdatedAt.ToLocalTime().ToString("g")
            });
        }
    }
}
