/*
 * Shows a Windows save-file picker owned by the app's current window and returns the chosen path,
 * with wrappers for .docx and .pdf. It returns null when there is no current window, when the user
 * cancels, or when the picker throws.
 */
using NorraVio.WinUI;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class DocumentSavePickerService
{
    public async Task<string?> PickDocxSavePathAsync(string suggestedFileName)
        => await PickSavePathAsync(suggestedFileName, ".docx", "Word Document (*.docx)", [".docx"]);

    public async Task<string?> PickPdfSavePathAsync(string suggestedFileName)
        => await PickSavePathAsync(suggestedFileName, ".pdf", "PDF Document (*.pdf)", [".pdf"]);

    private static async Task<string?> PickSavePathAsync(
        string suggestedFileName,
        string defaultExtension,
        string fileTypeLabel,
        IReadOnlyList<string> extensions)
    {
        if (App.CurrentWindow is null)
            return null;

        FileSavePicker savePicker = new()
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = Path.GetFileNameWithoutExtension(suggestedFileName),
            DefaultFileExtension = defaultExtension
        };

        savePicker.FileTypeChoices.Add(fileTypeLabel, new List<string>(extensions));

        try
        {
            nint hwnd = WindowNative.GetWindowHandle(App.CurrentWindow);
            // A desktop WinUI picker must be bound to an owner HWND before it is shown.
            InitializeWithWindow.Initialize(savePicker, hwnd);
            Windows.Storage.StorageFile? file = await savePicker.PickSaveFileAsync();
            // Cancelling yields a null file, and that maps to null here.
            return string.IsNullOrWhiteSpace(file?.Path) ? null : file.Path;
        }
        catch
        {
            // Every exception is turned into null, so callers see a failure exactly as they see a
            // cancel.
            return null;
        }
    }
}
