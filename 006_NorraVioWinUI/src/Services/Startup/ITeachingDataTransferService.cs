/*
 * Declares exporting teaching data to a destination and registering an import from a source.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface ITeachingDataTransferService
{
    TeachingDataTransferResult Export(string destinationPath);

    TeachingDataTransferResult RegisterImport(string sourcePath);
}
