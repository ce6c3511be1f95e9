using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Models;

/// <summary>
/// Navigation payload handed to the material wizard; every member is optional, so the receiving
/// page must cope with any subset being null.
/// </summary>
public sealed class MaterialWizardNavigationParameter
{
    /// <summary>
    /// Parsed type/capability identity from the deterministic generation handoff.
    /// This is the authoritative representation of the current wizard ID string.
    /// </summary>
    public MaterialTypeId? CapabilityId { get; set; }

    /// <summary>
    /// Selected route identity, when the source intent determines routing
    /// (for example New path from the Materials Library action grid).
    /// </summary>
    public MaterialRouteId? RouteId { get; set; }

    /// <summary>
    /// Centralized micro-wizard identity carried by the deterministic backend handoff.
    /// This remains independent of the live WinUI micro-wizard registry string.
    /// </summary>
    public MaterialMicroWizardId? MicroWizardId { get; set; }

    /// <summary>
    /// Selected skeleton identity, when the source intent determines it
    /// (for example New path launches with a specific skeleton).
    /// </summary>
    public MaterialSkeletonId? SkeletonId { get; set; }

    /// <summary>
    /// Legacy string form of the wizard identity; CapabilityId is documented as the authoritative
    /// parsed form of this same value.
    /// </summary>
    public string? WizardId { get; set; }
    /// <summary>
    /// Live WinUI registry ID carried alongside the deterministic handoff.
    /// </summary>
    public string? RegistryMicroWizardId { get; set; }
    public string? IntendedSkeletonId { get; set; }
    public string? LiveWizardId { get; set; }
    public string? SkeletonIntentSource { get; set; }
    public string? MaterialId { get; set; }
    public string? RecoveryDraftId { get; set; }
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public string? LessonId { get; set; }
    public string? ReturnTo { get; set; }
    public string? ReturnLessonId { get; set; }
    public string? ReturnClassroomId { get; set; }
    public string? ReturnSequenceId { get; set; }
    public string? PrefillInstructions { get; set; }
    public string? PrefillTopic { get; set; }

    // Activity-aware material creation metadata
    public string? ActivitySocialForm { get; set; }
    public string? ActivityLessonPlanItemId { get; set; }
    /// <summary>
    /// When true, the ReviewGuidedRevisionSource* and instructions members describe the material
    /// being revised; otherwise they are not expected to be set.
    /// </summary>
    public bool ReviewGuidedRevision { get; set; }
    public string? ReviewGuidedRevisionSourceMaterialId { get; set; }
    public string? ReviewGuidedRevisionSourceMaterialTitle { get; set; }
    public string? ReviewGuidedRevisionInstructions { get; set; }

    public bool ReturnAfterSave { get; set; }

    /// <summary>
    /// Defaults to true, so a caller that sets nothing opens an existing material as a copy rather
    /// than in place.
    /// </summary>
    public bool OpenAsCopy { get; set; } = true;

    public bool OpenForEdit { get; set; }

    /// <summary>
    /// What every opener of a saved material passes: the text wizard's route, without which the
    /// wizard page marks the material type unknown and refuses to generate, and the material
    /// opened in place or as a copy.
    /// </summary>
    public static MaterialWizardNavigationParameter ForSavedMaterial(string materialId, bool openAsCopy) => new()
    {
        RouteId = MaterialRouteIds.CreateText,
        WizardId = MaterialRouteIds.CreateText.Value,
        MaterialId = materialId,
        OpenAsCopy = openAsCopy,
        OpenForEdit = !openAsCopy
    };
}
