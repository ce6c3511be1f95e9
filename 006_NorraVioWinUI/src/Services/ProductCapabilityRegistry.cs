/*
 * Holds a fixed, in-memory catalogue of product capabilities, each described by a kind, an
 * exposure, a maturity level, prerequisites and a limitation note. The catalogue is built once per
 * process from static field initializers. First comes a list assembled through small factory
 * helpers, each of which fixes the level and defaults the other fields. Then comes a dictionary
 * built from that list and keyed by capability id. Lookups go through the dictionary, listing
 * returns the list in declaration order, and the start check reads the matched definition's own
 * CanStart value.
 */
using System.Collections.Generic;
using System.Linq;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Keeps no instance state: every member reads the two static collections, so several instances, or
/// one instance registered as a shared service, give identical answers.
/// </summary>
public sealed class ProductCapabilityRegistry : IProductCapabilityRegistry
{
    /// <summary>
    /// The order written here is the order GetAll returns. Most entries go through the
    /// level-specific helpers at the bottom of the class. The LicenseAuthorityApplication entry
    /// calls the constructor directly because it pairs the DiagnosticOnly level with the
    /// InternalTool kind and NotWired exposure, a combination no helper produces. Each id may
    /// appear only once, otherwise building ById fails.
    /// </summary>
    private static readonly IReadOnlyList<ProductCapabilityDefinition> Definitions =
    [
        Stable(ProductCapabilityId.TextImport,"Plain text import","Readable local file"),
        Stable(ProductCapabilityId.DocxRtfExtraction,"DOCX and RTF extraction","Readable local file"),
        Stable(ProductCapabilityId.SelectablePdfExtraction,"Selectable-text PDF intake","PDF with extractable text","Image-only and mixed pages use the separate scanned/mixed PDF processing path."),
        Stable(ProductCapabilityId.WebWikipediaImport,"Website and Wikipedia import","Network access during explicit import"),
        Preview(ProductCapabilityId.WikimediaMediaImport,"Wikimedia Commons media import","Network access and teacher action"),
        Stable(ProductCapabilityId.ContextManager,"Context Manager","Local teaching database"),
        Stable(ProductCapabilityId.LocalTextMaterialGeneration,"Local text material generation","Verified local text model/provider"),
        Stable(ProductCapabilityId.MaterialWizards,"Stable Material wizards","Verified local text model/provider"),
        Stable(ProductCapabilityId.WorksheetAuthoring,"Worksheet authoring and DOCX","Local teaching database"),
        Stable(ProductCapabilityId.LessonPlanAuthoring,"Lesson Plan authoring and DOCX","Local teaching database"),
        Preview(ProductCapabilityId.TeacherImageProcessing,"Teacher image transcription/description","Current exact fingerprint-bound Vision runtime verification","Teacher review and real-device visual acceptance remain required."),
        Stable(ProductCapabilityId.TeacherAudioTranscription,"Teacher whisper.cpp transcription","Verified whisper.cpp runtime/model","Teacher-side audio only."),
        Stable(ProductCapabilityId.TeachingMaterialReview,"Teaching Material Review","Usable review target"),
        Stable(ProductCapabilityId.DocxOutput,"DOCX output","Writable destination"),
        Preview(ProductCapabilityId.InstallationManager,"Installation manager","Network access and writable asset folder"),
        Preview(ProductCapabilityId.HardwareRecommendation,"Hardware recommendation","Detectable local hardware"),
        Preview(ProductCapabilityId.StartupOnboarding,"Startup assessment and onboarding","Writable application bootstrap store","Dynamic/resumable local onboarding is wired; high-DPI, keyboard, forced-process, and clean-machine manual evidence remains."),
        Preview(ProductCapabilityId.ApplicationBootstrapStore,"Application bootstrap store","Writable LocalApplicationData","Schema, migration boundary, profile/session/recovery journals, and metadata guards are implemented.",ProductCapabilityKind.Infrastructure,ProductCapabilityExposure.InternalServiceOnly),
        Preview(ProductCapabilityId.LocalEntitlementKernel,"Effective local entitlement kernel","Built-in Free provider or a currently valid trusted entitlement","Free, legacy Developer, offline signed-container providers, deterministic base precedence, additive Subject modules, and safe Free fallback are implemented.",ProductCapabilityKind.SafetyBoundary,ProductCapabilityExposure.InternalServiceOnly),
        Preview(ProductCapabilityId.OfflineEntitlementContainerVerification,"Offline entitlement container verification","Versioned public Root trust bundle","Strict signed/encrypted V1 verification is implemented; production Root ceremony and release trust-bundle evidence remain separate.",ProductCapabilityKind.SafetyBoundary,ProductCapabilityExposure.InternalServiceOnly),
        Preview(ProductCapabilityId.OfflineBetaActivation,"Offline Beta activation","BETA code, matching .taabeta file, and trusted Beta issuer","User workflow is wired with explicit confirmation and Beta 2026 hard limits; multi-device manual evidence remains."),
        Preview(ProductCapabilityId.OfflineProfessionalActivation,"Offline Professional activation","PROF code, matching .taaprof file, and trusted Professional issuer","Provider and UI routing are implemented; no production Professional issuer is trusted until the separately governed ceremony."),
        Preview(ProductCapabilityId.OfflineDeveloperActivation,"Offline Developer activation","DEVP code, matching .taadev file, and trusted Developer issuer","Verification and routing are internal safety boundaries; no private Developer issuer key ships with the app.",ProductCapabilityKind.SafetyBoundary,ProductCapabilityExposure.InternalServiceOnly),
        Preview(ProductCapabilityId.SubjectModuleActivation,"Subject-module activation","SUBJ code, matching .taasubj file, eligible base entitlement, and trusted Subject issuer","Additive composition is implemented and cannot create a base edition; production module prerequisites require product review."),
        new(ProductCapabilityId.LicenseAuthorityApplication,"License Authority application",ProductCapabilityKind.InternalTool,ProductCapabilityExposure.NotWired,ProductCapabilityLevel.DiagnosticOnly,"Separate internal tools solution and external authorized signing key","Not shipped or referenced by the public application; production Root ceremony is not executed."),
        Planned(ProductCapabilityId.CommercialServerActivation,"Commercial server activation"),
        Preview(ProductCapabilityId.TeachingDataProfiles,"Teaching-data profile management","Writable application bootstrap store and selected SQLite teaching database","Create/import/reassign/profile availability and personalization paths are implemented; cross-device manual recovery evidence remains."),
        Preview(ProductCapabilityId.ApplicationUpdates,"Application update providers","Distribution-specific provider","Store handoff, signed direct-manifest contract, and development provider are separated from model/runtime updates; production direct manifest source is not configured."),
        Preview(ProductCapabilityId.StudentWorkFeedbackDraft,"Student Work Feedback Draft","Current Privacy Pass and filtered text","Qualitative teacher-reviewed feedback only."),
        Preview(ProductCapabilityId.AdvancedMicroWizards,"Advanced Micro-Wizards","Verified local text model/provider"),
        Preview(ProductCapabilityId.PersistentDraftRecovery,"Persistent teacher-product recovery","Writable local application-data folder"),
        Preview(ProductCapabilityId.ScannedPdfProcessing,"Scanned/mixed PDF processing","Teacher-side PDF and current exact fingerprint-bound Vision runtime verification","Coordinated inspection, raster/cache reuse, multi-page processing, partial outcomes, and navigable detail preview are implemented; page-selection UI and real-device validation remain."),
        Preview(ProductCapabilityId.PdfExportAndSharedPagination,"PDF export and shared pagination","Writable PDF destination","Shared A4 pagination and PDF export are implemented; Unicode, high-DPI, multi-page table, image, and printer equivalence cases remain partially tested."),
        Preview(ProductCapabilityId.PdfExportAndPrint,"PDF-based print workflow","Writable PDF destination and Windows default PDF viewer","The app exports the shared PDF snapshot and delegates printing to the Windows PDF viewer; printer-driver and device output remain unverified."),
        Preview(ProductCapabilityId.PagedDocumentPreview,"Paged document preview","Windows.Data.Pdf and writable local preview cache","PDF-backed page rendering and snapshot export are implemented and manually confirmed on one Windows device; Unicode, high-DPI, printer, complex-table, image, and cancellation cases remain."),
        Preview(ProductCapabilityId.ProtectedContentAccessGate,"Protected-content access gate","Optional configured password and writable machine-local cooldown metadata","App-wide session, manual lock, cooldown, session lock/disconnect, and suspend/resume hooks are implemented; manual Windows lifecycle, display-off, and hibernate-specific validation remain.",ProductCapabilityKind.SafetyBoundary,ProductCapabilityExposure.InternalServiceOnly),
        Preview(ProductCapabilityId.ExchangeFormat,"NorraVio Exchange Format","Explicit teacher-selected .tai.md or .tai.zip destination","Validated service boundary is implemented; user-facing picker and artifact-screen commands remain to be wired.",ProductCapabilityKind.UserWorkflow,ProductCapabilityExposure.NotWired),
        Preview(ProductCapabilityId.EldeNorCapabilityBroker,"Common eldeNor capability broker","Explicitly configured local provider/runtime","Common policy/status/cancellation boundary is implemented; remaining audio workflow adoption and device validation are incremental.",ProductCapabilityKind.Infrastructure,ProductCapabilityExposure.InternalServiceOnly),
        Preview(ProductCapabilityId.EncryptedStudentStorage,"Encrypted Student Storage","Windows user profile with DPAPI and writable local StudentData folder","Student Profile/Work/Evaluation payloads use AES-256-GCM under a random VMK wrapped by Windows DPAPI Current User; portable transfer rekeys into an encrypted staged destination Vault.",ProductCapabilityKind.SafetyBoundary,ProductCapabilityExposure.InternalServiceOnly),
        Preview(ProductCapabilityId.PortableStudentVaultTransfer,"Portable Student Vault transfer","Unlocked protected-content session, consistent local Vault, matching teaching database, and teacher-selected .taivault file","Password-encrypted export, full verification, destination rekey, binding validation, staged activation, and rollback are wired. Recovery-key unlock and automatic merge are deliberately absent; cross-profile/device manual evidence remains required.",ProductCapabilityKind.UserWorkflow,ProductCapabilityExposure.UserAccessible),
        Preview(ProductCapabilityId.VersionedPrivacyPass,"Versioned and hash-bound Privacy Pass","Encrypted Student Work text and current rules","Current content and redaction-context evidence gates AI and reviewed-feedback output; broader mass export remains blocked.",ProductCapabilityKind.SafetyBoundary,ProductCapabilityExposure.InternalServiceOnly),
        Preview(ProductCapabilityId.EvaluationBatch,"Evaluation batch processing","Explicit teacher-confirmed selection, encrypted Student Storage, current Privacy Pass, reviewed feedback for export","Sequential application-service queue is implemented; Evaluation Studio batch selection/review UI and mass-export destination workflow remain.",ProductCapabilityKind.UserWorkflow,ProductCapabilityExposure.NotWired),
        Experimental(ProductCapabilityId.GemmaAudio,"Gemma audio path","Experimental local runtime"),
        Diagnostic(ProductCapabilityId.RuntimeSupportSnapshot,"Runtime verification and support snapshot"),
        Planned(ProductCapabilityId.HandwritingRecognition,"Handwriting recognition"),
        Blocked(ProductCapabilityId.AutomatedGrading,"Automated grading/scoring/ranking","Outside the product safety boundary"),
        Planned(ProductCapabilityId.CloudBackend,"Cloud account and sync backend"),
        Planned(ProductCapabilityId.MacIpadClient,"macOS and iPad client")
    ];
    /// <summary>
    /// Must stay declared after Definitions, because static field initializers run in textual
    /// order; placed above it, this line would see a null list and throw. ToDictionary throws on a
    /// repeated Id. Since that happens during type initialization, the error surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly IReadOnlyDictionary<ProductCapabilityId,ProductCapabilityDefinition> ById = Definitions.ToDictionary(item => item.Id);

    /// <summary>
    /// Returns the shared list itself rather than a copy, so callers see the capabilities in
    /// exactly the order and grouping written in Definitions.
    /// </summary>
    public IReadOnlyList<ProductCapabilityDefinition> GetAll() => Definitions;
    /// <summary>
    /// Uses TryGetValue so that an id present in the enum but missing from Definitions produces a
    /// KeyNotFoundException naming that id, instead of a default or null definition. Callers that
    /// only want to probe for an entry must be ready for this exception.
    /// </summary>
    public ProductCapabilityDefinition Get(ProductCapabilityId id) => ById.TryGetValue(id,out var item)?item:throw new KeyNotFoundException($"Capability '{id}' is not registered.");
    /// <summary>
    /// The start decision belongs to the definition's CanStart property; this method adds only the
    /// lookup, so an unregistered id throws instead of returning false.
    /// </summary>
    public bool CanStart(ProductCapabilityId id) => Get(id).CanStart;
    /// <summary>
    /// Fixes the level to StableBetaCandidate and defaults to a user-accessible user workflow with
    /// no limitation text. For example, the TextImport entry supplies only id, name and
    /// prerequisites, so it ends up with kind UserWorkflow, exposure UserAccessible and an empty
    /// limitation. Arguments map positionally onto the constructor, with kind, exposure and level
    /// placed before prerequisites and limitation.
    /// </summary>
    private static ProductCapabilityDefinition Stable(ProductCapabilityId id,string name,string prerequisites,string limitation="",ProductCapabilityKind kind=ProductCapabilityKind.UserWorkflow,ProductCapabilityExposure exposure=ProductCapabilityExposure.UserAccessible) => new(id,name,kind,exposure,ProductCapabilityLevel.StableBetaCandidate,prerequisites,limitation);
    /// <summary>
    /// Same defaults as Stable but with the Preview level. Internal entries pass kind and exposure
    /// explicitly; the ApplicationBootstrapStore entry, for instance, passes Infrastructure and
    /// InternalServiceOnly. Because limitation precedes kind in the parameter list, an entry that
    /// overrides kind must also supply a limitation string.
    /// </summary>
    private static ProductCapabilityDefinition Preview(ProductCapabilityId id,string name,string prerequisites,string limitation="",ProductCapabilityKind kind=ProductCapabilityKind.UserWorkflow,ProductCapabilityExposure exposure=ProductCapabilityExposure.UserAccessible) => new(id,name,kind,exposure,ProductCapabilityLevel.Preview,prerequisites,limitation);
    /// <summary>
    /// Unlike Stable and Preview, this helper cannot override kind or exposure, so every entry
    /// created through it is a user-accessible user workflow at the Experimental level.
    /// </summary>
    private static ProductCapabilityDefinition Experimental(ProductCapabilityId id,string name,string prerequisites,string limitation="") => new(id,name,ProductCapabilityKind.UserWorkflow,ProductCapabilityExposure.UserAccessible,ProductCapabilityLevel.Experimental,prerequisites,limitation);
    /// <summary>
    /// Diagnostic entries take only an id and a name. They get an empty prerequisites string, a
    /// fixed limitation note, the Diagnostic kind and the HiddenDiagnostic exposure, so they stay
    /// separate from user-accessible workflows.
    /// </summary>
    private static ProductCapabilityDefinition Diagnostic(ProductCapabilityId id,string name) => new(id,name,ProductCapabilityKind.Diagnostic,ProductCapabilityExposure.HiddenDiagnostic,ProductCapabilityLevel.DiagnosticOnly,"","Metadata-safe diagnostics only.");
    /// <summary>
    /// Blocked entries are always NotWired and carry no prerequisites. The caller must supply the
    /// limitation, which records the reason the capability is refused, as the AutomatedGrading
    /// entry does.
    /// </summary>
    private static ProductCapabilityDefinition Blocked(ProductCapabilityId id,string name,string limitation) => new(id,name,ProductCapabilityKind.UserWorkflow,ProductCapabilityExposure.NotWired,ProductCapabilityLevel.Blocked,"",limitation);
    /// <summary>
    /// Planned entries share one fixed limitation note and the NotWired exposure, so they can be
    /// listed as future work without prerequisites; only id and name vary between them.
    /// </summary>
    private static ProductCapabilityDefinition Planned(ProductCapabilityId id,string name) => new(id,name,ProductCapabilityKind.UserWorkflow,ProductCapabilityExposure.NotWired,ProductCapabilityLevel.Planned,"","Not implemented.");
}
