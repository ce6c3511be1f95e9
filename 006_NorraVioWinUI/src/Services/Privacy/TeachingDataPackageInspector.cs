using System.Globalization;

namespace NorraVio.WinUI.Services.Privacy;

public static class TeachingDataPackageInspector
{
    /// <summary>
    /// Uses the local date, so the name matches the user's calendar day.
    /// </summary>
    public static string SuggestedFileName() =>
        "NorraVio Teaching Data " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + TeachingDataPackageFormat.FileExtension;
}
