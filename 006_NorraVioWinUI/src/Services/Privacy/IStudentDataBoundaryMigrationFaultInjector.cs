/*
 * Hook that throws when a failure is requested at the named checkpoint string.
 */
using NorraVio.WinUI.Services.Reports;

namespace NorraVio.WinUI.Services.Privacy;

public interface IStudentDataBoundaryMigrationFaultInjector
{
    void ThrowIfRequested(string checkpoint);
}
