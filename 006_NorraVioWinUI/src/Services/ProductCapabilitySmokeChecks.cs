/*
 * Runs a fixed sequence of assertions over the product capability registry, the worksheet export
 * command catalog and the Materials Studio wizard registry, and throws InvalidOperationException
 * at the first one that fails. Checks run top to bottom, so a failure stops the run and later
 * checks are never evaluated. If every check passes, it returns a list holding one success
 * message. Callers therefore get either that message or an exception naming the broken rule.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class ProductCapabilitySmokeChecks
{
    public static IReadOnlyList<string> Run()
    {
        // This list only ever receives the single success line at the end; failures surface as
        // exceptions, never as entries here.
        var results = new List<string>();
        // A fresh registry is built on each run. All later capability checks read it only through
        // GetAll, Get and CanStart.
        var registry = new ProductCapabilityRegistry();
        var capabilities = registry.GetAll();

        // Completeness and uniqueness work as a pair. For example, two definitions for one id and
        // none for another would pass this count check, but fail the distinct-id check that
        // follows.
        Require(
            capabilities.Count == Enum.GetValues<ProductCapabilityId>().Length,
            "Every capability id must have exactly one definition.");
        Require(
            capabilities.Select(item => item.Id).Distinct().Count() == capabilities.Count,
            "Capability ids must be unique.");
        // Blocking checks: these ids must report CanStart false, whatever level or kind they
        // carry.
        Require(
            !registry.CanStart(ProductCapabilityId.AutomatedGrading),
            "Automated grading must remain blocked.");
        Require(
            !registry.CanStart(ProductCapabilityId.EvaluationBatch),
            "A non-wired Evaluation batch workflow must not be startable.");
        // A false CanStart does not by itself say why a capability is blocked, so the level and
        // the NotWired exposure are asserted as separate checks.
        Require(
            registry.Get(ProductCapabilityId.EvaluationBatch).Level == ProductCapabilityLevel.Preview,
            "Evaluation batch queue must match the documented Preview level.");
        Require(
            registry.Get(ProductCapabilityId.EvaluationBatch).Exposure == ProductCapabilityExposure.NotWired,
            "Evaluation batch must expose its non-wired product state.");
        // Preview capabilities are expected to be startable here, so the registry must not treat
        // Preview level alone as a reason to block CanStart.
        Require(
            registry.CanStart(ProductCapabilityId.ScannedPdfProcessing),
            "Preview scanned-PDF processing service must be startable through its teacher-side gates.");
        Require(
            registry.Get(ProductCapabilityId.ScannedPdfProcessing).Level == ProductCapabilityLevel.Preview,
            "Scanned-PDF processing must match the documented Preview level.");
        Require(
            registry.CanStart(ProductCapabilityId.PdfExportAndSharedPagination),
            "Preview PDF export must be startable through its destination gates.");
        Require(
            registry.Get(ProductCapabilityId.PdfExportAndSharedPagination).Level == ProductCapabilityLevel.Preview,
            "PDF export must match the documented Preview level.");
        Require(
            registry.CanStart(ProductCapabilityId.PdfExportAndPrint),
            "PDF-based print workflow must be startable through its PDF-viewer gate.");
        Require(
            registry.Get(ProductCapabilityId.PagedDocumentPreview).Level == ProductCapabilityLevel.Preview,
            "Paged document preview must match the documented Preview level.");
        Require(
            registry.CanStart(ProductCapabilityId.PagedDocumentPreview),
            "Paged document preview must be user-accessible.");
        // A safety boundary must stay non-startable and keep its SafetyBoundary kind. Both
        // properties are checked, so a reclassification fails even when CanStart stays false.
        Require(
            !registry.CanStart(ProductCapabilityId.ProtectedContentAccessGate),
            "The protected-content safety boundary must not be exposed as a directly startable workflow.");
        Require(
            registry.Get(ProductCapabilityId.ProtectedContentAccessGate).Kind == ProductCapabilityKind.SafetyBoundary,
            "Protected-content access gate must be classified as a safety boundary.");
        Require(
            registry.Get(ProductCapabilityId.TeacherImageProcessing).Level == ProductCapabilityLevel.Preview,
            "Teacher image processing must remain Preview until real-device evidence exists.");
        Require(
            registry.CanStart(ProductCapabilityId.StudentWorkFeedbackDraft),
            "Preview feedback draft must remain explicitly startable through its safety gates.");
        Require(
            registry.Get(ProductCapabilityId.PersistentDraftRecovery).Level == ProductCapabilityLevel.Preview,
            "Persistent recovery must match the documented Preview level.");
        Require(
            registry.Get(ProductCapabilityId.ExchangeFormat).Level == ProductCapabilityLevel.Preview,
            "Exchange format service boundary must match the documented Preview level.");
        Require(
            !registry.CanStart(ProductCapabilityId.ExchangeFormat),
            "A non-wired Exchange workflow must not be startable.");
        Require(
            registry.Get(ProductCapabilityId.ExchangeFormat).Exposure == ProductCapabilityExposure.NotWired,
            "Exchange must expose its non-wired product state.");
        Require(
            registry.Get(ProductCapabilityId.EldeNorCapabilityBroker).Level == ProductCapabilityLevel.Preview,
            "Common eldeNor broker must match the documented Preview level.");
        Require(
            registry.Get(ProductCapabilityId.EldeNorCapabilityBroker).Kind == ProductCapabilityKind.Infrastructure,
            "EldeNor broker must be classified as infrastructure.");
        Require(
            registry.Get(ProductCapabilityId.EncryptedStudentStorage).Kind == ProductCapabilityKind.SafetyBoundary,
            "Encrypted Student Storage must be classified as a safety boundary.");
        Require(
            registry.Get(ProductCapabilityId.VersionedPrivacyPass).Kind == ProductCapabilityKind.SafetyBoundary,
            "Privacy Pass must be classified as a safety boundary.");
        Require(
            registry.Get(ProductCapabilityId.EncryptedStudentStorage).Level == ProductCapabilityLevel.Preview,
            "Encrypted Student Storage must match the documented Preview level.");
        Require(
            registry.CanStart(ProductCapabilityId.PortableStudentVaultTransfer),
            "Portable Student Vault transfer must be user-accessible through its protected-session and binding gates.");
        Require(
            registry.Get(ProductCapabilityId.PortableStudentVaultTransfer).Level == ProductCapabilityLevel.Preview,
            "Portable Student Vault transfer must remain Preview until cross-profile/device evidence exists.");
        Require(
            registry.Get(ProductCapabilityId.VersionedPrivacyPass).Level == ProductCapabilityLevel.Preview,
            "Versioned Privacy Pass must match the documented Preview level.");

        // This is an implication checked per item: it is either not UserAccessible, or it is a
        // UserWorkflow. For example, a SafetyBoundary marked UserAccessible fails, while an
        // Infrastructure item with any other exposure passes. An empty list passes trivially.
        Require(
            capabilities.All(item => item.Exposure != ProductCapabilityExposure.UserAccessible || item.Kind == ProductCapabilityKind.UserWorkflow),
            "Only user workflows may be exposed as normal user-accessible capabilities.");

        // The export catalog is checked separately from the registry. Id uniqueness is tested over
        // the full list, while availability is tested only over the visible subset.
        var exportCommands = new WorksheetExportCommandCatalog();
        var commands = exportCommands.GetAll();
        Require(
            commands.Select(item => item.Id).Distinct().Count() == commands.Count,
            "Worksheet export command ids must be unique.");
        // ODF may still be defined in GetAll. Only its presence among the visible commands fails
        // this check.
        Require(
            !exportCommands.GetVisible().Any(item => item.Id == WorksheetExportCommandId.ExportOdf),
            "Unimplemented ODF output must not appear as an available Worksheet action.");
        // Both PDF commands must be visible at once; either one alone fails.
        Require(
            exportCommands.GetVisible().Any(item => item.Id == WorksheetExportCommandId.ExportStudentPdf)
                && exportCommands.GetVisible().Any(item => item.Id == WorksheetExportCommandId.ExportTeacherPdf),
            "Both Worksheet surfaces must receive Student and Teacher PDF commands from the shared catalog.");

        // For each wizard, the stored capability level must equal what the policy derives from its
        // status. Only wizards whose level the policy marks non-startable are then restricted to
        // the three non-live open behaviors; startable wizards have no open-behavior constraint
        // here.
        var wizardRegistry = new MaterialsStudioWizardRegistry();
        foreach (var wizard in wizardRegistry.GetAll())
        {
            Require(
                wizard.CapabilityLevel == ProductCapabilityPolicy.FromWizardStatus(wizard.Status),
                $"Wizard '{wizard.Id}' capability level must be derived from the authoritative policy.");
            if (!ProductCapabilityPolicy.CanStart(wizard.CapabilityLevel))
            {
                Require(
                    wizard.OpenBehavior is WizardOpenBehavior.NotStarted or WizardOpenBehavior.Deferred or WizardOpenBehavior.Unavailable,
                    $"Non-startable wizard '{wizard.Id}' must not expose a live route.");
            }
        }

        results.Add("Product capability registry completeness/blocking/wizard-governance checks passed.");
        return results;
    }

    /// <summary>
    /// The message is the only diagnostic a failure carries, so it names the rule that broke.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
