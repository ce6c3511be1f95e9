/*
 * Kinds of material capability, from generators and presets to utility tools, compatibility routes
 * and roadmap items.
 */
namespace NorraVio.WinUI.Models;

public enum MaterialCapabilityKind
{
    MaterialGenerator,
    MaterialPreset,
    UtilityTool,
    CompatibilityRoute,
    RoadmapItem
}
