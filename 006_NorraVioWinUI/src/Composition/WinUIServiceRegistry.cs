/*
 * Builds the application's dependency-injection setup through one extension method that fills an
 * IServiceCollection with persistence, student-vault, import, report, AI runtime-selection,
 * entitlement, AI repository, update and view-model registrations, nearly all of them singletons.
 * Where several interfaces must share one object, the concrete type is registered once and each
 * interface gets a factory that forwards to GetRequiredService of that type. Several interfaces
 * get more than one registration, so a single resolve returns the last one added while an
 * IEnumerable resolve returns all of them in registration order. Factory lambdas run only when a
 * service is first resolved, while instance arguments are created or read when the method runs.
 * Private helpers read trust material and endpoint files from the Assets folder under
 * AppContext.BaseDirectory and fall back to an empty string, null or an empty bundle when a file
 * is missing or fails in one of the listed ways.
 */
using System;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Application;
using NorraVio.Infrastructure.Entitlements;
using NorraVio.Persistence.Repositories;
using NorraVio.Repositories;
using NorraVio.Services;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.WinUI.Services.Ai.RepositoryV1;
using NorraVio.WinUI.Services.Ai.RepositoryV2;
using NorraVio.WinUI.Services.Ai.Capabilities;
using NorraVio.WinUI.Services.Ai.Validation;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Evaluation;
using NorraVio.WinUI.Services.Exchange;
using NorraVio.WinUI.Services.Provenance;
using NorraVio.WinUI.Services.Reports;
using NorraVio.WinUI.Services.TextExtraction;
using NorraVio.WinUI.ViewModels;
using NorraVio.WinUI.Services.Materials;
using NorraVio.WinUI.Services.ModelCatalog;
using NorraVio.WinUI.Services.Creative;

namespace NorraVio.WinUI.Composition;

/// <summary>
/// Holds no state. The only public member is the registration extension, and the private helpers
/// are called only from factory lambdas inside it, so they run at resolution time rather than when
/// the collection is built.
/// </summary>
public static class WinUIServiceRegistry
{
    /// <summary>
    /// Registers everything on the given collection and returns that same collection so calls can
    /// be chained. databasePath is captured by a closure and only used when the connection factory
    /// is first resolved. The two optional arguments change what gets registered: a null
    /// bootstrapStore is replaced by a fresh ApplicationBootstrapStore, and a null
    /// startupProcessEvidence is not registered at all.
    /// </summary>
    public static IServiceCollection AddSoldeRenServices(
        this IServiceCollection services,
        string databasePath,
        IApplicationBootstrapStore? bootstrapStore = null,
        StartupProcessEvidence? startupProcessEvidence = null)
    {
        // The lambda defers construction, so the database path is not used until something first
        // asks for the connection factory or one of the two interfaces that forward to it.
        services.AddSingleton(_ => new SqliteDatabaseConnectionFactory(databasePath));
        // Forwarding to the concrete registration makes IDatabaseConnectionFactory and the
        // reconfigurable interface on the next line return the very same object. With
        // AddSingleton<IInterface, SqliteDatabaseConnectionFactory> instead, the container would
        // build a separate instance for each interface, and a reconfiguration made through one
        // would not be seen through the other.
        services.AddSingleton<IDatabaseConnectionFactory>(sp => sp.GetRequiredService<SqliteDatabaseConnectionFactory>());
        services.AddSingleton<IReconfigurableTeachingDatabaseConnectionFactory>(sp => sp.GetRequiredService<SqliteDatabaseConnectionFactory>());
        // This is an instance registration, so the fallback ApplicationBootstrapStore is
        // constructed right here, while the collection is being filled, and not lazily. A store
        // supplied by the caller is handed to the container as is.
        services.AddSingleton<IApplicationBootstrapStore>(bootstrapStore ?? new ApplicationBootstrapStore());
        // StartupProcessEvidence is registered only when the caller passed one. Otherwise
        // GetRequiredService<StartupProcessEvidence> throws, so only services that tolerate its
        // absence can be resolved in that case.
        if (startupProcessEvidence is not null)
        {
            services.AddSingleton(startupProcessEvidence);
        }
        services.AddSingleton<IDistributionContextService, DistributionContextService>();
        services.AddSingleton<ITeachingDataProfileService, TeachingDataProfileService>();
        services.AddSingleton<ITeachingDatabaseBackupService, TeachingDatabaseBackupService>();
        services.AddSingleton<ICloudBackupService, CloudBackupService>();
        services.AddSingleton<ICloudSyncProviderDiscoveryService, CloudSyncProviderDiscoveryService>();
        services.AddSingleton<ISchoolYearArchiveService, SchoolYearArchiveService>();
        services.AddSingleton<ITeachingDatabaseRelocationService, TeachingDatabaseRelocationService>();
        services.AddSingleton<ITeachingDataTransferService, TeachingDataTransferService>();
        services.AddSingleton<IPersonalizationStateService, PersonalizationStateService>();
        services.AddSingleton<ITeachingPersonalizationService, TeachingPersonalizationService>();
        services.AddSingleton<IStartupRecoveryService, StartupRecoveryService>();
        services.AddSingleton<IStartupRoutePlanner, StartupRoutePlanner>();
        services.AddSingleton<IOnboardingCoordinator, OnboardingCoordinator>();
        // These repositories are registered under their concrete class with no interface, so
        // consumers must take the concrete type in their constructors, and each repository exists
        // once for the life of the provider.
        services.AddSingleton<UserProfileRepository>();
        services.AddSingleton<AppPreferencesRepository>();
        services.AddSingleton<StudentProfileRepository>();
        services.AddSingleton<SubjectRepository>();
        services.AddSingleton<ClassroomRepository>();
        services.AddSingleton<SequenceRepository>();
        services.AddSingleton<SequencePlanRowRepository>();
        services.AddSingleton<LessonRepository>();
        services.AddSingleton<LessonPlanItemRepository>();
        services.AddSingleton<LessonPlanItemMaterialRepository>();
        services.AddSingleton<TeachingWorksheetRepository>();
        services.AddSingleton<WorksheetSectionRepository>();
        services.AddSingleton<WorksheetSourceReferenceRepository>();
        services.AddSingleton<PreparedMaterialSegmentRepository>();
        services.AddSingleton<EvaluationRepository>();
        services.AddSingleton<ReportProjectRepository>();
        services.AddSingleton<PrivacyPassReportRepository>();
        services.AddSingleton<IStudentDataProtector, WindowsDpapiStudentDataProtector>();
        services.AddSingleton<IBetaSignoffEvidenceService, BetaSignoffEvidenceService>();
        services.AddSingleton<IBetaSignoffScenarioCatalog, BetaSignoffScenarioCatalog>();
        services.AddSingleton<IProtectedContentAccessService, ProtectedContentAccessService>();
        services.AddSingleton<IProtectedContentSessionService, ProtectedContentSessionService>();
        services.AddSingleton<IProtectedContentLifecycleAdapter, WindowsProtectedContentLifecycleAdapter>();
        services.AddSingleton<ProtectedContentUnlockDialogService>();
        // An explicit factory fixes which two dependencies the vault is built from, the registered
        // protector and the shared connection factory. It also makes the vault a single concrete
        // instance that the next two lines can forward to.
        services.AddSingleton(sp => new StudentDataVault(
            sp.GetRequiredService<IStudentDataProtector>(),
            sp.GetRequiredService<IDatabaseConnectionFactory>()));
        // The vault and its availability view are the same object, so a state change seen through
        // IStudentVaultAvailability reflects what IStudentDataVault consumers are working with.
        services.AddSingleton<IStudentDataVault>(sp => sp.GetRequiredService<StudentDataVault>());
        services.AddSingleton<IStudentVaultAvailability>(sp => sp.GetRequiredService<StudentDataVault>());
        services.AddSingleton<IStudentVaultExportReminderService, StudentVaultExportReminderService>();
        services.AddSingleton<StudentDataVaultConsistencyService>();
        services.AddSingleton<StudentDataBoundaryMigrationService>();
        // Any consumer of IStudentVaultTransferFaultInjector receives this NoOp implementation.
        // Replacing it here changes what every transfer-related consumer of that interface gets.
        services.AddSingleton<IStudentVaultTransferFaultInjector, NoOpStudentVaultTransferFaultInjector>();
        // One StudentVaultTransferService instance sits behind the four interfaces registered next
        // (transfer, export, verification, import). Export, verification and import requests
        // therefore all reach the same object and any state it holds.
        services.AddSingleton<StudentVaultTransferService>();
        services.AddSingleton<IStudentVaultTransferService>(sp => sp.GetRequiredService<StudentVaultTransferService>());
        services.AddSingleton<IStudentVaultTransferExportService>(sp => sp.GetRequiredService<StudentVaultTransferService>());
        services.AddSingleton<IStudentVaultTransferVerificationService>(sp => sp.GetRequiredService<StudentVaultTransferService>());
        services.AddSingleton<IStudentVaultTransferImportService>(sp => sp.GetRequiredService<StudentVaultTransferService>());
        services.AddSingleton<StudentWorkItemRepository>();
        services.AddSingleton<TextExtractionJobRepository>();
        services.AddSingleton<ArtifactRepository>();
        services.AddSingleton<ActivityRepository>();
        services.AddSingleton<WorksheetRepository>();
        services.AddSingleton<ArtifactFileRepository>();
        services.AddSingleton<MaterialRepository>();
        services.AddSingleton<FreeChatRepository>();
        services.AddSingleton<MaterialPartRepository>();
        services.AddSingleton<MaterialChunkRepository>();
        services.AddSingleton<ArtifactSourceLinkRepository>();
        services.AddSingleton<ActivitySolutionRepository>();
        services.AddSingleton<EvaluationTemplateRepository>();
        services.AddSingleton<ContextItemRepository>();
        services.AddSingleton<ContextItemDataRepository>();
        services.AddSingleton<ContextSourceRepresentationRepository>();
        services.AddSingleton<ContextSourceLinkRepository>();
        services.AddSingleton<RecentTeachingContextRepository>();
        services.AddSingleton<CriteriaProvider>();
        services.AddSingleton<ExpectationService>();
        services.AddSingleton<WorksheetFullViewService>();
        services.AddSingleton<MaterialFullViewService>();
        services.AddSingleton<ArtifactEvaluationViewService>();
        services.AddSingleton<ClassroomWorkspaceViewService>();
        services.AddSingleton<SequenceWorkspaceViewService>();
        services.AddSingleton<WorkspaceHomeService>();
        services.AddSingleton<NavigationStateService>();
        services.AddSingleton<WorkspaceResolverService>();
        services.AddSingleton<AppShellService>();
        // The Real* facades are the implementations bound to the facade interfaces. Each is a
        // singleton, so every view model that depends on a facade shares one instance.
        services.AddSingleton<IAppShellFacade, RealAppShellFacade>();
        services.AddSingleton<IWorkspaceFacade, RealWorkspaceFacade>();
        services.AddSingleton<ISequenceFacade, RealSequenceFacade>();
        services.AddSingleton<IWorksheetFacade, RealWorksheetFacade>();
        services.AddSingleton<IMaterialFacade, RealMaterialFacade>();
        services.AddSingleton<ShellNavigationService>();
        services.AddSingleton<ActiveTeachingContextService>();
        services.AddSingleton<QuickTeachingContextService>();
        services.AddSingleton<TeachingWorkContinuationService>();
        services.AddSingleton<NavigationItemDefinitionService>();
        services.AddSingleton<AppWindowRegistry>();
        services.AddSingleton<IAppStatusMessageService, AppStatusMessageService>();
        services.AddSingleton<DraftRecoveryStore>();
        services.AddSingleton<SessionDraftRegistry>();
        services.AddSingleton<ContextRubricDefinitionService>();
        services.AddSingleton<ContextManagerService>();
        services.AddSingleton<ContextPlannerService>();
        services.AddSingleton<SourceUsagePlanningService>();
        services.AddSingleton<SequenceExcerptSelectionService>();
        services.AddSingleton<ISourceRepresentationResolver, SourceRepresentationResolver>();
        services.AddSingleton<ITeacherSourceRepresentationResolver, TeacherSourceRepresentationResolver>();
        services.AddSingleton<IMaterialSourceMediaAdapterService, MaterialSourceMediaAdapterService>();
        // The partly qualified name Services.Ai is resolved against the enclosing namespaces, so
        // it binds to the type in NorraVio.WinUI.Services.Ai.
        services.AddSingleton<Services.Ai.AiProviderCapabilityService>();
        services.AddSingleton<FileIntakeService>();
        services.AddSingleton<ScanImportService>();
        services.AddSingleton<ContextFileProcessingService>();
        services.AddSingleton<NorraVio.WinUI.Services.Import.ImportedResourceFileTypeDetector>();
        services.AddSingleton<IPdfPageInspectionService, PdfPageInspectionService>();
        services.AddSingleton<IPdfPageRasterizer, WindowsPdfPageRasterizer>();
        services.AddSingleton<ITeacherPdfPageVisionProcessor, TeacherPdfPageVisionProcessor>();
        // The concrete TeacherPdfPageProcessingService and the ITeacherPdfPageProcessingService
        // interface are two separate registrations. The interface resolves to
        // TeacherPdfIntakeCoordinator, not to this class, so the two are different objects.
        services.AddSingleton<TeacherPdfPageProcessingService>();
        services.AddSingleton<ITeacherPdfPageProcessingService, TeacherPdfIntakeCoordinator>();
        services.AddSingleton<ITextExtractionService, PlainTextExtractionService>();
        services.AddSingleton<ITextExtractionService, DocxTextExtractionService>();
        services.AddSingleton<ITextExtractionService, OdtTextExtractionService>();
        services.AddSingleton<ITextExtractionService, RtfTextExtractionService>();
        services.AddSingleton<ITextExtractionService, PdfTextExtractionService>();
        services.AddSingleton<IImportedResourceStorageRouter, ImportedResourceStorageRouter>();
        services.AddSingleton<IImportedResourceContextItemMapper, ImportedResourceContextItemMapper>();
        services.AddSingleton<IResourceImportService, ResourceImportService>();
        services.AddSingleton<IWebFetchSecurityPolicy, WebFetchSecurityPolicy>();
        services.AddSingleton<IWebPageFetcher, WebPageFetcher>();
        services.AddSingleton<IWebContentExtractor, WebContentExtractor>();
        services.AddSingleton<IWebSourceImportWorkflow, WebSourceImportWorkflow>();
        services.AddSingleton<IWebSourceRefreshService, WebSourceRefreshService>();
        services.AddSingleton<IWikipediaArticleService, WikipediaArticleService>();
        services.AddSingleton<IWikimediaCommonsService, WikimediaCommonsService>();
        services.AddSingleton<WikimediaCommonsDownloadService>();
        services.AddSingleton<WikipediaSourceRefreshService>();
        services.AddSingleton<IWebSourceRefreshDispatcher, WebSourceRefreshDispatcher>();
        // IContextItemWriter is bound to the repository-backed writer. Services that write context
        // items through this interface share one writer instance.
        services.AddSingleton<IContextItemWriter, ContextItemRepositoryWriter>();
        services.AddSingleton<WikipediaSourceRefreshApplyService>();
        services.AddSingleton<IExternalUriLauncher, ExternalUriLauncher>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<WikipediaSourceCommands>();
        services.AddSingleton<IImportedActivityStructureDetector, ImportedActivityStructureDetector>();
        services.AddSingleton<IImportedActivityMaterialProjectionService, ImportedActivityMaterialProjectionService>();
        services.AddSingleton<ITeacherContextMediaTranscriptionService, TeacherContextMediaTranscriptionService>();
        services.AddSingleton<NorraVio.WinUI.Services.Audio.AudioProbeService>();
        services.AddSingleton<NorraVio.WinUI.Services.Audio.AudioWaveformService>();
        services.AddSingleton<NorraVio.WinUI.Services.Audio.AudioConversionService>();
        services.AddSingleton<NorraVio.WinUI.Services.Audio.AudioChunkingService>();
        services.AddSingleton<NorraVio.WinUI.Services.Audio.TranscriptMergerService>();
        services.AddSingleton<NorraVio.WinUI.Services.Audio.IAudioTranscriptionEngine,
            NorraVio.WinUI.Services.Audio.LocalAudioTranscriptionEngine>();
        services.AddSingleton<NorraVio.WinUI.Services.Dictation.IDictationService,
            NorraVio.WinUI.Services.Dictation.DictationService>();
        services.AddSingleton<NorraVio.WinUI.Services.Audio.TeacherContextAudioTranscriptionService>();
        services.AddSingleton<IMediaPreparationService, PlaceholderMediaPreparationService>();
        services.AddSingleton<IMediaTranscriptionService, PlaceholderMediaTranscriptionService>();
        services.AddSingleton<ContextItemDragService>();
        services.AddSingleton<StartupFileIntakeService>();
        services.AddSingleton<SubjectSuggestionService>();
        services.AddSingleton<SchoolYearService>();
        services.AddSingleton<InstitutionSuggestionService>();
        services.AddSingleton<TermSuggestionService>();
        services.AddSingleton<MaterialsStudioWizardRegistry>();
        services.AddSingleton<ReportTypeRegistry>();
        // Forwarding keeps ReportTypeRegistry and IReportTypeRegistry as one instance, so report
        // types registered on the concrete object are visible through the interface.
        services.AddSingleton<IReportTypeRegistry>(sp => sp.GetRequiredService<ReportTypeRegistry>());
        services.AddSingleton<IStudentIdentityRedactor, StudentIdentityRedactor>();
        services.AddSingleton<IStudentReferenceRenderer, StudentReferenceRenderer>();
        services.AddSingleton<IStudentReferencePromptBuilder, StudentReferencePromptBuilder>();
        services.AddSingleton<IReportLengthPolicy, ReportLengthPolicy>();
        services.AddSingleton<IFeedbackImportService, FeedbackImportService>();
        services.AddSingleton<IFeedbackStudentMatcher, FeedbackStudentMatcher>();
        services.AddSingleton<IFeedbackBundleService, FeedbackBundleService>();
        services.AddSingleton<IReportDocumentService, ReportDocumentService>();
        services.AddSingleton<IReportEvidenceService, ReportEvidenceService>();
        services.AddSingleton<IReportPrivacyService, ReportPrivacyService>();
        services.AddSingleton<IReportPromptBuilder, ReportPromptBuilder>();
        services.AddSingleton<IReportOutputValidator, ReportOutputValidator>();
        services.AddSingleton<IReportGenerationService, ReportGenerationService>();
        services.AddSingleton<IMaterialCapabilityRegistry>(sp => sp.GetRequiredService<MaterialsStudioWizardRegistry>());
        services.AddSingleton<IMaterialsStudioWizardRegistry>(sp => sp.GetRequiredService<MaterialsStudioWizardRegistry>());
        services.AddSingleton<MaterialWizardCatalogService>();
        services.AddSingleton<MaterialPackageBuilder>();
        services.AddSingleton<MaterialActivityIntentService>();
        services.AddSingleton<WorksheetMaterialClassificationService>();
        services.AddSingleton<MaterialVariationService>();
        services.AddSingleton<DocumentOutputBuilder>();
        services.AddSingleton<ITranscriptDocumentFormatter, TranscriptDocumentFormatter>();
        services.AddSingleton<WorksheetDocumentPackageService>();
        services.AddSingleton<WorksheetExportCommandCatalog>();
        services.AddSingleton<TranscriptReviewRoutingService>();
        services.AddSingleton<WorksheetSourcePreservationService>();
        services.AddSingleton<DocumentOutputTextFormatter>();
        services.AddSingleton<IAiContentProvenanceService, AiContentProvenanceService>();
        services.AddSingleton<ClipboardExportService>();
        services.AddSingleton<DocxExportService>();
        services.AddSingleton<DocumentPaginationService>();
        services.AddSingleton<PdfExportService>();
        services.AddSingleton<IDocumentPagedPreviewService, DocumentPagedPreviewService>();
        services.AddSingleton<DocumentSavePickerService>();
        services.AddSingleton<DocumentExportFileNameHelper>();
        services.AddSingleton<DocumentOutputPreviewService>();
        services.AddSingleton<IDocumentPrintService, DocumentPrintService>();
        services.AddSingleton<ISoldeRenExchangeService, SoldeRenExchangeService>();
        services.AddSingleton<ITeachingDataPortabilityService, TeachingDataPortabilityService>();
        services.AddSingleton<WorksheetExportTextFormatter>();
        services.AddSingleton<LMStudioProvider>();
        services.AddSingleton<ControlledLlamaCppProvider>();
        services.AddSingleton<IAiRuntimeStatusService, AiRuntimeStatusService>();
        services.AddSingleton<IRuntimeLoggingService, AiRuntimeLoggingService>();
        services.AddSingleton<ILocalRuntimeDeviceAdvisor, LocalRuntimeDeviceAdvisor>();
        // Runtime-selection services are registered under fully qualified names. The
        // LocalInference.RuntimeSelection interfaces that follow are bound to the Tai* adapter
        // types, which connect that selection layer to this application's runtime data.
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionPolicyProvider>();
        services.AddSingleton<IAiRepositoryReleaseSelector, AiRepositoryReleaseSelector>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimePackageCatalogBridge>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeDeviceIdentityReconciler>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionCutoverReadinessService>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.IRuntimeSelectionShadowEvidenceStore,
            NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionShadowEvidenceStore>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionDiagnosticsService>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionPackageCoverageAuditor>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeDeviceIdentityEvidenceCollector>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimeIdentityContextAccessor>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimeExecutionIdentityProvider>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiExistingRuntimeDecisionProvider>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionEvidenceExportService>();
        services.AddSingleton<LocalInference.RuntimeSelection.IRuntimeInventory,
            NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimeInventoryAdapter>();
        services.AddSingleton<LocalInference.RuntimeSelection.IPackageAvailabilityProvider,
            NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiPackageAvailabilityAdapter>();
        services.AddSingleton<LocalInference.RuntimeSelection.IRuntimePackageMetadataProvider,
            NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimePackageMetadataAdapter>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimeHealthAdapter>();
        services.AddSingleton<LocalInference.RuntimeSelection.IRuntimeHealthProvider>(sp =>
            sp.GetRequiredService<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimeHealthAdapter>());
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimeVerificationAdapter>();
        services.AddSingleton<LocalInference.RuntimeSelection.IRuntimeVerificationProvider>(sp =>
            sp.GetRequiredService<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimeVerificationAdapter>());
        // Unlike the health and verification adapters, the benchmark adapter is registered only
        // under IRuntimeBenchmarkProvider, so it cannot be resolved by its concrete type.
        services.AddSingleton<LocalInference.RuntimeSelection.IRuntimeBenchmarkProvider,
            NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiRuntimeBenchmarkAdapter>();
        services.AddSingleton<LocalInference.RuntimeSelection.IHardwareProbe,
            NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.TaiWindowsHardwareProbe>();
        services.AddSingleton<LocalInference.RuntimeSelection.IHardwareCapabilityMatcher,
            LocalInference.RuntimeSelection.HardwareCapabilityMatcher>();
        services.AddSingleton<LocalInference.RuntimeSelection.IConditionEvaluator,
            LocalInference.RuntimeSelection.ConditionEvaluator>();
        // Seven gates are built inside this factory in a fixed array order: backend availability,
        // driver compatibility, package compatibility, runtime health, smoke test, benchmark,
        // memory fit. The evaluator receives them in that order. Because the gates are constructed
        // with new, none of them can be resolved from the container on its own. The driver and
        // package gates share the single metadata provider singleton, the smoke-test gate gets the
        // verification adapter, and the benchmark gate gets the benchmark adapter.
        services.AddSingleton<LocalInference.RuntimeSelection.IRuntimeCandidateGateEvaluator>(sp =>
            new LocalInference.RuntimeSelection.RuntimeCandidateGateEvaluator([
                new LocalInference.RuntimeSelection.BackendAvailabilityGate(),
                new LocalInference.RuntimeSelection.DriverCompatibilityGate(
                    sp.GetRequiredService<LocalInference.RuntimeSelection.IRuntimePackageMetadataProvider>()),
                new LocalInference.RuntimeSelection.PackageCompatibilityGate(
                    sp.GetRequiredService<LocalInference.RuntimeSelection.IRuntimePackageMetadataProvider>()),
                new LocalInference.RuntimeSelection.RuntimeHealthGate(),
                new LocalInference.RuntimeSelection.SmokeTestGate(
                    sp.GetRequiredService<LocalInference.RuntimeSelection.IRuntimeVerificationProvider>()),
                new LocalInference.RuntimeSelection.BenchmarkGate(
                    sp.GetRequiredService<LocalInference.RuntimeSelection.IRuntimeBenchmarkProvider>()),
                new LocalInference.RuntimeSelection.MemoryFitGate()]));
        // RuntimeResolverEngine gets its dependencies from the container, including the gate
        // evaluator built above and the inventory, package and hardware providers registered
        // earlier.
        services.AddSingleton<LocalInference.RuntimeSelection.IRuntimeResolverEngine,
            LocalInference.RuntimeSelection.RuntimeResolverEngine>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionInstallRecommendationService>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionShadowComparisonService>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionCoordinator>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection.RuntimeSelectionShadowModeService>();
        services.AddSingleton<ILocalRuntimeMachineIdentityService, LocalRuntimeMachineIdentityService>();
        services.AddSingleton<ILocalMachineRuntimeStore, LocalMachineRuntimeStore>();
        services.AddSingleton<IMachineAiConfigurationService, MachineAiConfigurationService>();
        services.AddSingleton<IAiRepositoryV2ResetService, AiRepositoryV2ResetService>();
        services.AddSingleton<IRuntimeSelectionService, RuntimeSelectionService>();
        services.AddSingleton<IDeviceBindingService, DeviceBindingService>();
        // The trust bundle is loaded from the Assets folder the first time RootTrustBundleService
        // is resolved. The helper never returns null, so dependents always receive a bundle, which
        // may contain zero anchors.
        services.AddSingleton(_ => LoadOfflineEntitlementTrustBundle());
        services.AddSingleton<EcdsaEntitlementSignatureVerifier>();
        services.AddSingleton<Argon2idSecretDerivationService>();
        services.AddSingleton<AesGcmEntitlementEncryptionService>();
        services.AddSingleton<IssuerCertificateValidator>();
        services.AddSingleton<NorraVio.Infrastructure.Entitlements.EntitlementPolicyValidator>();
        services.AddSingleton<OfflineEntitlementContainerService>();
        services.AddSingleton<OfflineEntitlementDiscoveryService>();
        services.AddSingleton<IUnlockMaterialProtector,
            NorraVio.Infrastructure.Entitlements.CurrentUserDpapiUnlockMaterialProtector>();
        services.AddSingleton<NorraVio.Infrastructure.Entitlements.OfflineEntitlementProtectedStore>();
        services.AddSingleton<BetaEntitlementProvider>();
        services.AddSingleton<OfflineProfessionalEntitlementProvider>();
        services.AddSingleton<DeveloperFileEntitlementProvider>();
        services.AddSingleton<SubjectModuleEntitlementProvider>();
        services.AddSingleton<IOfflineFileEntitlementProvider>(sp => sp.GetRequiredService<BetaEntitlementProvider>());
        services.AddSingleton<IOfflineFileEntitlementProvider>(sp => sp.GetRequiredService<OfflineProfessionalEntitlementProvider>());
        services.AddSingleton<IOfflineFileEntitlementProvider>(sp => sp.GetRequiredService<DeveloperFileEntitlementProvider>());
        services.AddSingleton<IOfflineFileEntitlementProvider>(sp => sp.GetRequiredService<SubjectModuleEntitlementProvider>());
        services.AddSingleton<IEntitlementProvider>(sp => sp.GetRequiredService<BetaEntitlementProvider>());
        services.AddSingleton<IEntitlementProvider>(sp => sp.GetRequiredService<OfflineProfessionalEntitlementProvider>());
        services.AddSingleton<IEntitlementProvider>(sp => sp.GetRequiredService<DeveloperFileEntitlementProvider>());
        services.AddSingleton<IEntitlementProvider>(sp => sp.GetRequiredService<SubjectModuleEntitlementProvider>());
        services.AddSingleton<CommercialServerEntitlementProvider>();
        services.AddSingleton<SubjectModuleCompositionService>();
        services.AddSingleton<EffectiveEntitlementResolver>();
        services.AddSingleton<IEntitlementActivationCoordinator, EntitlementActivationCoordinator>();
        services.AddSingleton<IOnlineAccountLicenseClient, UnavailableOnlineAccountLicenseClient>();
        services.AddSingleton<IOnlineEntitlementTokenValidator, RejectingOnlineEntitlementTokenValidator>();
        services.AddSingleton<OnlineAccountEntitlementProvider>();
        services.AddSingleton<IEntitlementProvider>(sp => sp.GetRequiredService<OnlineAccountEntitlementProvider>());
        services.AddSingleton<IEntitlementProvider, FreeEntitlementProvider>();
        // PublicBetaPolicy.Current is read once, at registration time, and that object is what
        // every consumer receives. It is registered under its static type.
        services.AddSingleton(PublicBetaPolicy.Current);
        // The factory reads App.BetaGuard when PublicBetaGuard is first resolved and keeps that
        // object for the life of the provider. App.BetaGuard must therefore be set before anything
        // resolves the guard or IEntitlementService, and later reassignments of the static are not
        // seen.
        services.AddSingleton<PublicBetaGuard>(_ => App.BetaGuard);
        services.AddSingleton<EntitlementService>();
        // IEntitlementService is the PublicBetaEntitlementService wrapper, not EntitlementService
        // itself. The wrapper receives a delegate instead of an instance, so EntitlementService
        // and its provider dependencies are resolved only if and when that delegate is invoked,
        // and repeated invocations return the same singleton.
        services.AddSingleton<IEntitlementService>(sp => new PublicBetaEntitlementService(
            sp.GetRequiredService<PublicBetaGuard>(),
            () => sp.GetRequiredService<EntitlementService>()));
        services.AddSingleton<IEffectiveEntitlementService, EffectiveEntitlementService>();
        services.AddSingleton<IEntitlementActivationRegistry, EntitlementActivationRegistry>();
        services.AddSingleton<IStartupAssessmentService, StartupAssessmentService>();
        services.AddSingleton<ILocalVisionRuntimeVerificationService, LocalVisionRuntimeVerificationService>();
        services.AddSingleton<ILocalHardwareCapabilityProfileService, LocalHardwareCapabilityProfileService>();
        services.AddSingleton<IEldeNorWorkloadStatusService, EldeNorWorkloadStatusService>();
        services.AddSingleton<IEldeNorWorkloadOrchestrator, EldeNorWorkloadOrchestrator>();
        services.AddSingleton<NorraVio.Application.Ai.IEldeNorCapabilityReadinessService, NorraVio.WinUI.Services.Ai.Capabilities.EldeNorCapabilityReadinessService>();
        services.AddSingleton<NorraVio.Application.Ai.IEldeNorCapabilityBroker, NorraVio.WinUI.Services.Ai.Capabilities.EldeNorCapabilityBroker>();
        services.AddSingleton<IAiPipelineSettingsSummaryService, AiPipelineSettingsSummaryService>();
        services.AddSingleton<IAiModuleCatalogService, AiModuleCatalogService>();
        services.AddSingleton<IAiModuleScannerService, AiModuleScannerService>();
        services.AddSingleton<IAiAssetManifestService, AiAssetManifestService>();
        services.AddSingleton<IStandardAiAssetCatalogService, StandardAiAssetCatalogService>();
        services.AddSingleton<IStandardAssetDownloadService, StandardAssetDownloadService>();
        services.AddSingleton(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) });
        // The schema folder path is built when the validator is first resolved, from the
        // executable's base directory plus Assets/Ai/Schemas/V2, so the process working directory
        // does not affect it.
        services.AddSingleton<IAiRepositorySchemaValidator>(_ => new AiRepositorySchemaValidator(
            Path.Combine(AppContext.BaseDirectory, "Assets", "Ai", "Schemas", "V2")));
        services.AddSingleton<IAiRepositoryV2DocumentParser, AiRepositoryV2DocumentParser>();
        services.AddSingleton<IAiRepositoryV2SemanticValidator, AiRepositoryV2SemanticValidator>();
        services.AddSingleton<IAiRepositorySignatureVerifier, AiRepositoryEd25519SignatureVerifier>();
        services.AddSingleton<IAiRepositoryTrustStore>(_ => new ApplicationAiRepositoryTrustStore(
            Path.Combine(AppContext.BaseDirectory, "Assets", "ai-repository-trust-anchors.json")));
        services.AddSingleton<IAiPackageManifestV1Reader, AiPackageManifestV1Reader>();
        services.AddSingleton<IAiPackageManifestV1IntegrityVerifier, AiPackageManifestV1IntegrityVerifier>();
        services.AddSingleton<IAiPackageManifestV1Installer, AiPackageManifestV1Installer>();
        services.AddSingleton<IAiPackageManifestV1CatalogBuilder, AiPackageManifestV1CatalogBuilder>();
        services.AddSingleton<IAiRepositoryIndexV1Parser, AiRepositoryIndexV1Parser>();
        services.AddSingleton<IAiRepositoryIndexV1Service, AiRepositoryIndexV1Service>();
        services.AddSingleton<IAiRepositoryIndexV1ArchiveDownloader, AiRepositoryIndexV1ArchiveDownloader>();
        services.AddSingleton<IRepositoryInstallationIdentityService, ProtectedRepositoryInstallationIdentityService>();
        services.AddSingleton<IRepositoryAccessAuthorizationService, RepositoryAccessAuthorizationService>();
        // RepositoryBrokerOptions.Resolve runs once, on first resolution, and its result is shared
        // by the broker client below.
        services.AddSingleton(_ => RepositoryBrokerOptions.Resolve());
        services.AddSingleton(sp =>
        {
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.Timeout = TimeSpan.FromSeconds(15);
            return new HttpsRepositoryCredentialBrokerClient(
                client,
                sp.GetRequiredService<RepositoryBrokerOptions>(),
                sp.GetRequiredService<IRepositoryInstallationIdentityService>());
        });
        services.AddSingleton<IRepositoryChallengeClient>(sp => sp.GetRequiredService<HttpsRepositoryCredentialBrokerClient>());
        services.AddSingleton<IOfflineEntitlementRepositoryProofService, OfflineEntitlementRepositoryProofService>();
        services.AddSingleton<IRepositoryCredentialBrokerClient>(sp => sp.GetRequiredService<HttpsRepositoryCredentialBrokerClient>());
        services.AddSingleton<IRepositoryReadCredentialProvider, BrokerRepositoryReadCredentialProvider>();
        services.AddSingleton(_ =>
        {
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.Timeout = TimeSpan.FromSeconds(20);
            return new ContractsRepositoryMetadataHttpClient(client);
        });
        services.AddSingleton<IContractsRepositoryTrustStore>(_ => new ContractsRepositoryTrustStore(
            Path.Combine(AppContext.BaseDirectory, "Assets", "ai-repository-trust-anchors.json")));
        services.AddSingleton<IContractsRepositoryTransport>(sp => new ContractsRepositoryTransport(
            sp.GetRequiredService<ContractsRepositoryMetadataHttpClient>().Client,
            ContractsRepositoryEndpointConfiguration.Resolve(),
            sp.GetRequiredService<IRepositoryReadCredentialProvider>()));
        // The last-known-good folder is StoreFolderPath of the machine runtime store plus
        // AiRepository/contracts-v1. Resolving this store therefore first resolves
        // ILocalMachineRuntimeStore.
        services.AddSingleton<IContractsRepositoryLastKnownGoodStore>(sp => new ContractsRepositoryLastKnownGoodStore(
            Path.Combine(sp.GetRequiredService<ILocalMachineRuntimeStore>().StoreFolderPath, "AiRepository", "contracts-v1")));
        services.AddSingleton<IContractsRepositoryAcquisitionService, ContractsRepositoryAcquisitionService>();
        services.AddSingleton<RepositoryRuntimeLaunchSelector>();
        services.AddSingleton<RepositoryRuntimeAdvisorEvidenceProjector>();
        services.AddSingleton<IRepositoryRuntimeLaunchSelectionService, RepositoryRuntimeLaunchSelectionService>();
        // Artifact downloads use a new non-redirecting HttpClient whose Timeout is not set, so the
        // HttpClient default of 100 seconds applies. The artifact root comes from the machine
        // runtime store, resolved at the same time.
        services.AddSingleton<IRepositoryArtifactAcquisitionService>(sp => new RepositoryArtifactAcquisitionService(
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }),
            RepositoryArtifactStoragePaths.GetArtifactRoot(sp.GetRequiredService<ILocalMachineRuntimeStore>())));
        services.AddSingleton<IAiManagedStorageService, AiManagedStorageService>();
        services.AddSingleton<IAiInstalledArtifactInventory, AiInstalledArtifactInventory>();
        services.AddSingleton<IAiExecutionProfileResolver, AiExecutionProfileResolver>();
        services.AddSingleton<IAiHardwareEligibilityService, AiHardwareEligibilityService>();
        services.AddSingleton<IAiProfileInstallationPlanner, AiProfileInstallationPlanner>();
        services.AddSingleton<IAiArtifactPackageDownloader, OfficialAiArtifactPackageDownloader>();
        services.AddSingleton<IAiArtifactPackageInstaller, AiArtifactPackageInstaller>();
        services.AddSingleton<IAiExecutionProfileBinder, AiExecutionProfileBinder>();
        services.AddSingleton<IAiExecutionProfileCandidateVerifier, BuiltInAiExecutionProfileCandidateVerifier>();
        services.AddSingleton<IAiExecutionProfileActivationService, AiExecutionProfileActivationService>();
        services.AddSingleton<IAiExecutionProfileReadinessService, AiExecutionProfileReadinessService>();
        services.AddSingleton<IAiExecutionProfileRepairService, AiExecutionProfileRepairService>();
        services.AddSingleton<ICreativeWizardRegistry, CreativeWizardRegistry>();
        services.AddSingleton<ICreativeCapabilityResolver, CreativeCapabilityResolver>();
        services.AddSingleton<ICreativeJobCoordinator, CreativeJobCoordinator>();
        services.AddSingleton<CreativeSpecBuilder>();
        services.AddSingleton<IAiAssetStateService, AiAssetStateService>();
        // The cast only works while IAiAssetStateService is registered as AiAssetStateService on
        // the line above. Binding that interface to another type would make resolving
        // IStandardAiAssetStateService throw InvalidCastException. As written, both interfaces
        // share one instance.
        services.AddSingleton<IStandardAiAssetStateService>(sp => (AiAssetStateService)sp.GetRequiredService<IAiAssetStateService>());
        services.AddSingleton<IPipelineReadinessService, PipelineReadinessService>();
        services.AddSingleton<IPipelineSetupRequestService, PipelineSetupRequestService>();
        services.AddSingleton<ILocalHardwareSummaryService, LocalHardwareSummaryService>();
        services.AddSingleton<IEldeNorAutoConfigurator, EldeNorAutoConfigurator>();
        services.AddSingleton<IStartupAiConfigurationService, StartupAiConfigurationService>();
        // Three IApplicationUpdateProvider registrations follow: Microsoft Store, direct download,
        // development. Enumeration yields them in that order. A single resolve returns only
        // DevelopmentUpdateProvider.
        services.AddSingleton<IApplicationUpdateProvider, MicrosoftStoreUpdateProvider>();
        // The direct-download provider is built when the provider set is first resolved. It
        // receives null as its first argument, the release endpoint (null when the endpoint file
        // does not resolve), the key text (empty when it cannot be read), the trust registry (null
        // when it is missing or unreadable), and TrustEnvironment.Release.
        services.AddSingleton<IApplicationUpdateProvider>(sp =>
        {
            var releaseEndpoint = LoadReleaseEndpoint("app-update-endpoint.txt");
            return new DirectDownloadUpdateProvider(
                null,
                releaseEndpoint,
                LoadTrustAnchor("application-update-public-key.pem"),
                LoadReleaseTrustRegistry(),
                TrustEnvironment.Release);
        });
        services.AddSingleton<IApplicationUpdateProvider, DevelopmentUpdateProvider>();
        services.AddSingleton<IApplicationUpdateService, ApplicationUpdateService>();
        services.AddSingleton<IProductCapabilityRegistry, ProductCapabilityRegistry>();
        services.AddSingleton<ISupportConfigurationSnapshotService, SupportConfigurationSnapshotService>();
        services.AddSingleton<ILlamaRuntimeProbeService, LlamaRuntimeProbeService>();
        services.AddSingleton<TextAiSetupService>();
        services.AddSingleton<ILlamaCppRuntimeService, LlamaCppRuntimeService>();
        services.AddSingleton<IModelRuntimeService, ModelRuntimeService>();
        services.AddSingleton<IAiModelRoutingPolicy, AiModelRoutingPolicy>();
        services.AddSingleton<ModelCatalogService>();
        // IModelCatalogService and IInstalledModelScanner both resolve to the single
        // ModelCatalogService. The cast on the next line requires that class to implement
        // IInstalledModelScanner; otherwise resolving the scanner throws InvalidCastException.
        services.AddSingleton<IModelCatalogService>(sp => sp.GetRequiredService<ModelCatalogService>());
        services.AddSingleton<IInstalledModelScanner>(sp => (IInstalledModelScanner)sp.GetRequiredService<IModelCatalogService>());
        services.AddSingleton<ILlamaMtmdCliAudioRunner, LlamaMtmdCliAudioRunner>();
        services.AddSingleton<IWhisperCppCliAudioRunner, WhisperCppCliAudioRunner>();
        services.AddSingleton<ILocalAudioSyntheticProbeSender, LlamaCppAudioSyntheticProbeSender>();
        services.AddSingleton<ILocalAudioTranscriptionSender, LlamaCppAudioTranscriptionSender>();
        services.AddSingleton<ILocalAudioRuntimeProbeService, LocalAudioRuntimeProbeService>();
        services.AddSingleton<AiRuntimeStartupService>();
        services.AddSingleton<AiRuntimeShutdownService>();
        services.AddSingleton<IAiProvider, AiProviderRouter>();
        services.AddSingleton<AiProcessingPolicyService>();
        services.AddSingleton<AiPromptBuilder>();
        services.AddSingleton<AiProviderOptionsFactory>();
        services.AddSingleton<ClassroomSoldeRendsResolver>();
        services.AddSingleton<IAiOutputIngestionService, AiOutputIngestionService>();
        services.AddSingleton<FillInTheGapAiQualityPass>();
        // Twelve IAiOutputQualityGuardrail implementations follow. Enumeration yields them in this
        // order, ending with GenericMaterialDraftQualityGuardrail, which is also what a single
        // resolve returns. Adding, removing or reordering lines here changes the sequence that any
        // IEnumerable consumer sees.
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.FillInTheGapOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.SectionedPlainTextMultipleChoiceGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.MultipleChoiceOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.MatchingOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.QuestionsToTextOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.ClaimCheckOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.QuestionCardsOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.SummaryTaskOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.SkeletonOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.ComprehensionOutputQualityGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.ForeignLanguageStudentTaskLanguageGuardrail>();
        services.AddSingleton<IAiOutputQualityGuardrail, NorraVio.WinUI.Services.Ai.Validation.GenericMaterialDraftQualityGuardrail>();
        services.AddSingleton<NorraVio.WinUI.Services.Ai.Validation.AiOutputQualityGuardrailService>();
        services.AddSingleton<NorraVio.WinUI.Services.Privacy.StudentDataRedactionService>();
        services.AddSingleton<NorraVio.WinUI.Services.Privacy.PrivacyPassService>();
        services.AddSingleton<NorraVio.Application.Evaluation.IEvaluationBatchQueueService, NorraVio.WinUI.Services.Evaluation.EvaluationBatchQueueService>();
        services.AddSingleton<StudentDataSafetyService>();
        services.AddSingleton<TemporaryArtifactService>();
        services.AddSingleton<PlaceholderTextExtractionProvider>();
        services.AddSingleton<ITextExtractionProvider>(sp => sp.GetRequiredService<PlaceholderTextExtractionProvider>());
        services.AddSingleton<TextExtractionService>();
        services.AddSingleton<ImageCropArtifactService>();
        services.AddSingleton<LessonPlanAiOutputMapper>();
        services.AddSingleton<GenerationContextSnapshotResolver>();
        services.AddSingleton<LessonPhaseActivityLinker>();
        services.AddSingleton<AiTaskService>();
        services.AddSingleton<SparklePromptBuilder>();
        services.AddSingleton<SelectionAssistPromptBuilder>();
        services.AddSingleton<ArtifactTransformPromptBuilder>();
        services.AddSingleton<AiTransformOutputValidator>();
        services.AddSingleton<SparkleOutputValidator>();
        services.AddSingleton<AiInlineAssistService>();
        services.AddSingleton<AiSelectionAssistService>();
        services.AddSingleton<AiArtifactTransformService>();
        services.AddSingleton<AiAssistOrchestrator>();
        services.AddSingleton<IFreeChatService, FreeChatService>();
        services.AddSingleton<ShellHelpContextProvider>();
        services.AddSingleton<IHelpContextSanitizer, HelpContextSanitizer>();
        services.AddSingleton<IHelpDocumentationRepository, HelpDocumentationRepository>();
        services.AddSingleton<IHelpSearchService, HelpSearchService>();
        services.AddSingleton<IErrorHelpCatalog, ErrorHelpCatalog>();
        services.AddSingleton<IHelpBotService, HelpBotService>();

        services.AddSingleton<TeachingMaterialReviewPackageBuilder>();
        services.AddSingleton<TeachingMaterialReviewAiService>();
        services.AddSingleton<StudentWorkFeedbackAiService>();

        services.AddTransient<ShellViewModel>();
        services.AddSingleton<ContextManagerViewModel>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<ClassroomViewModel>();
        services.AddTransient<ClassroomEditorViewModel>();
        services.AddTransient<SequenceViewModel>();
        services.AddTransient<SequenceEditorViewModel>();
        services.AddTransient<LessonViewModel>();
        services.AddTransient<LessonStudioViewModel>();
        services.AddTransient<WorksheetViewModel>();
        services.AddTransient<WorksheetStudioViewModel>();
        services.AddTransient<WorksheetPreviewViewModel>();
        services.AddTransient<DocumentOutputPreviewViewModel>();
        services.AddTransient<ContextItemDetailsViewModel>();
        services.AddTransient<EvaluationViewModel>();
        services.AddTransient<EvaluationStudioViewModel>();
        services.AddTransient<ReportStudioViewModel>();
        services.AddTransient<NewReportViewModel>();
        services.AddTransient<CombineFeedbackViewModel>();
        services.AddTransient<ReportReviewViewModel>();
        services.AddTransient<MaterialHubViewModel>();
        services.AddTransient<MaterialLibraryViewModel>();
        services.AddTransient<MaterialViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<FreeChatViewModel>();
        services.AddTransient<CreativeStudioViewModel>();
        services.AddSingleton<HelpBotViewModel>();
        services.AddTransient<StudentManagementViewModel>();
        services.AddTransient<TeacherNoteWindowViewModel>();
        services.AddTransient<ContextItemPickerViewModel>();
        // The view-model factories are transient, so each consumer gets its own factory object.
        services.AddTransient<ShellViewModelFactory>();
        services.AddTransient<ClassroomWorkspaceViewModelFactory>();
        services.AddTransient<SequenceWorkspaceViewModelFactory>();
        services.AddTransient<WorksheetViewModelFactory>();
        services.AddTransient<MaterialViewModelFactory>();

        // Returning the same collection lets the caller keep chaining registrations before
        // building the provider. Anything registered later for an interface with several
        // registrations becomes that interface's single-resolve result.
        return services;
    }

    /// <summary>
    /// Returns the file's full text, or an empty string when the file is missing or one of the
    /// listed exceptions occurs. Exception types not listed propagate to whoever resolves the
    /// service being built. For example, a missing application-update-public-key.pem passes an
    /// empty string to the update provider.
    /// </summary>
    private static string LoadTrustAnchor(string fileName)
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            // A file removed between Exists and ReadAllText raises FileNotFoundException, which
            // derives from IOException, so that case also ends in an empty string.
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : string.Empty;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return string.Empty;
        }
    }

    private static Uri? LoadReleaseEndpoint(string fileName)
    {
        var resolution = ReleaseEndpointPolicy.LoadFile(
            System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
        return resolution.Success ? resolution.Endpoint : null;
    }

    /// <summary>
    /// Returns null when release-trust-anchors.json does not exist, and also when reading or
    /// parsing it raises one of the listed IO, access, argument, invalid-data or JSON exceptions.
    /// </summary>
    private static ReleaseTrustAnchorRegistry? LoadReleaseTrustRegistry()
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "release-trust-anchors.json");
            return System.IO.File.Exists(path) ? ReleaseTrustAnchorRegistry.Load(path) : null;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException or System.IO.InvalidDataException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Always returns a RootTrustBundleService. A missing file, or a load that fails with one of
    /// the four listed exception types, produces a bundle built from an empty anchor array. Other
    /// exception types propagate to the first resolver of the bundle.
    /// </summary>
    private static RootTrustBundleService LoadOfflineEntitlementTrustBundle()
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "offline-entitlement-trust-bundle.json");
            return System.IO.File.Exists(path)
                ? ProductionOfflineEntitlementTrust.Load(path)
                : new RootTrustBundleService(Array.Empty<NorraVio.Security.Entitlements.RootTrustAnchor>());
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException or FormatException)
        {
            return new RootTrustBundleService(Array.Empty<NorraVio.Security.Entitlements.RootTrustAnchor>());
        }
    }
}
