/*
 * Resolves the application's data directory and builds paths beneath it.
 */
namespace NorraVio.Application.Storage;

public static class ApplicationDataRoot
{
    /// <summary>
    /// The AppContext value is used only when it is a string, because as yields null for anything
    /// else and the local-data folder takes over.
    /// </summary>
    public static string DirectoryPath =>
        AppContext.GetData("NorraVio.IsolatedTestDataRoot") as string
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorraVio");

    public static string GetPath(params string[] segments)
    {
        ArgumentNullException.ThrowIfNull(segments);

        var path = DirectoryPath;
        // With no segments the root comes back unchanged. A rooted segment makes Path.Combine drop
        // everything before it.
        foreach (var segment in segments)
        {
            path = Path.Combine(path, segment);
        }

        return path;
    }
}
