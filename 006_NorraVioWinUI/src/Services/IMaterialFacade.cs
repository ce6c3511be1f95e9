namespace NorraVio.WinUI.Services;

public interface IMaterialFacade
{
    /// <summary>
    /// Loads one material by its id.
    /// </summary>
    Task<MaterialDto> GetMaterialAsync(string materialId);
}
