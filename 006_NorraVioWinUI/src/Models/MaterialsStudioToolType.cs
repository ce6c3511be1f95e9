namespace NorraVio.WinUI.Models;

public enum MaterialsStudioToolType
{
    TaskWizard,
    TechnicalTool,
    TransformTool
}
