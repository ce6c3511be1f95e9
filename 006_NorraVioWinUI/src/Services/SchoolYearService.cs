/*
 * School years start in August. Months 8 to 12 belong to the year starting in that calendar year,
 * and months 1 to 7 belong to the previous one.
 */
namespace NorraVio.WinUI.Services;

public sealed class SchoolYearService
{
    public string GetCurrentSchoolYear(DateTime today) =>
        FormatSchoolYear(today.Month >= 8 ? today.Year : today.Year - 1);

    public IReadOnlyList<string> GetSelectableSchoolYears(DateTime today)
    {
        // For March of year Y, the start is Y−1, and the list runs from (Y−2)/(Y−1) to
        // (Y+1)/(Y+2).
        var currentStart = today.Month >= 8 ? today.Year : today.Year - 1;
        return
        [
            FormatSchoolYear(currentStart - 1),
            FormatSchoolYear(currentStart),
            FormatSchoolYear(currentStart + 1),
            FormatSchoolYear(currentStart + 2)
        ];
    }

    private static string FormatSchoolYear(int startYear) => $"{startYear}/{startYear + 1}";
}
