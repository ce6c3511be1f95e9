/*
 * Three tool types of the materials studio: task wizard, transform tool, and technical tool.
 */
namespace NorraVio.WinUI.Models;

public enum MaterialsStudioToolType
{
    TaskWizard,
    TransformTool,
    TechnicalTool
}
