/*
 * Declares archiving of a classroom's school year, returning a SchoolYearArchiveResult.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Startup;

public interface ISchoolYearArchiveService
{
    SchoolYearArchiveResult ArchiveSchoolYear(Classroom classroom);
}
