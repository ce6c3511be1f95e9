/*
 * Moves the local encrypted student vault, a SQLite file, into and out of password-protected
 * portable packages, and activates imported data so that an interruption can be recovered. Export
 * reads one consistent snapshot under the vault's SyncRoot lock and unwraps the vault master key.
 * It decrypts each record, writes it through the package Writer, reopens the result to verify it
 * and then publishes it in one atomic step. Import validates the whole package, checks the
 * teaching-database binding and the destination policy, re-encrypts every record into a staging
 * file and verifies it. It then swaps the staging file over the live vault with File.Replace,
 * while a JSON journal records each stage so RecoverIncompleteActivation can discard the staging
 * file or restore the rollback copy. A single SemaphoreSlim lets one export, verification or
 * import run at a time, and cancellation is linked to the protected-content session.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.Persistence.Repositories;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// One instance serves all four transfer interfaces, so export, verification and import share the
/// same operation gate, activation journal and working file paths.
/// </summary>
public sealed class StudentVaultTransferService :
    IStudentVaultTransferService,
    IStudentVaultTransferExportService,
    IStudentVaultTransferVerificationService,
    IStudentVaultTransferImportService
{
    /// <summary>
    /// The journal sits beside the vault database. While it holds a stage other than None or
    /// Completed, export inspection refuses to run, and the next import runs recovery before doing
    /// anything else.
    /// </summary>
    private const string JournalFileName = "student_vault_activation_journal.json";
    /// <summary>
    /// Receives re-encrypted records during import. It is deleted before each import, in the
    /// import's finally block, and by recovery when activation never reached the live file.
    /// </summary>
    private const string StagingFileName = "student_data_vault.importing.sqlite";
    /// <summary>
    /// Holds the previous live vault after File.Replace during activation. RestoreRollback moves it
    /// back, and the constructor deletes it once the journal is Completed and the file is old
    /// enough.
    /// </summary>
    private const string RollbackFileName = "student_data_vault.rollback.sqlite";
    private readonly StudentDataVault _vault;
    private readonly StudentDataVaultConsistencyService _consistency;
    private readonly IProtectedContentSessionService _session;
    private readonly IDatabaseConnectionFactory _teachingDatabase;
    /// <summary>
    /// Called with the stage name right after each journal write during import, so a throw there
    /// runs the recovery path for exactly that stage.
    /// </summary>
    private readonly IStudentVaultTransferFaultInjector _faults;
    private readonly IStudentVaultExportReminderService? _exportReminder;
    private readonly IStudentVaultTransferOutputStreamFactory _outputStreams;
    private readonly string _journalPath;
    private readonly string _stagingPath;
    private readonly string _rollbackPath;
    /// <summary>
    /// Admits one export, verification or import at a time. Export inspection, header inspection,
    /// preview and GetStatus do not take it.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Shown by GetStatus. RecordResult replaces it at the end of export and import and on some
    /// verification outcomes, and the constructor sets it when setup fails.
    /// </summary>
    private string _lastResult = "No portable transfer operation has run.";
    private DateTimeOffset? _lastOperationUtc;

    /// <summary>
    /// Optional collaborators get defaults here: a no-op fault injector and a file-based output
    /// stream factory. The export reminder may stay null, and the reminder call is then skipped.
    /// </summary>
    public StudentVaultTransferService(
        StudentDataVault vault,
        StudentDataVaultConsistencyService consistency,
        IProtectedContentSessionService session,
        IDatabaseConnectionFactory teachingDatabase,
        IStudentVaultTransferFaultInjector? faults = null,
        IStudentVaultExportReminderService? exportReminder = null,
        IStudentVaultTransferOutputStreamFactory? outputStreams = null)
    {
        _vault = vault;
        _consistency = consistency;
        _session = session;
        _teachingDatabase = teachingDatabase;
        _faults = faults ?? new NoOpStudentVaultTransferFaultInjector();
        _exportReminder = exportReminder;
        _outputStreams = outputStreams ?? new FileStudentVaultTransferOutputStreamFactory();
        // The journal, staging and rollback files all sit in the vault's own directory, so the
        // replaces and moves between them stay on one volume.
        var directory = Path.GetDirectoryName(vault.DatabasePath)!;
        _journalPath = Path.Combine(directory, JournalFileName);
        _stagingPath = Path.Combine(directory, StagingFileName);
        _rollbackPath = Path.Combine(directory, RollbackFileName);
        // Storage errors while preparing the binding table or pruning an old rollback copy do not
        // escape the constructor. They only change the status text, and later calls meet the same
        // storage on their own.
        try
        {
            EnsureBindingSchema();
            CleanupExpiredRollback();
        }
        catch (Exception exception)
            when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            _lastResult = "Teaching-data recovery is required before Student Vault activation can continue.";
        }
    }

    /// <summary>
    /// Runs the export readiness check on the thread pool without taking _operation, so it can
    /// answer while another transfer holds the gate.
    /// </summary>
    public Task<StudentVaultExportInspectionResult> InspectAsync(CancellationToken cancellationToken)
        => Task.Run(() => InspectExport(cancellationToken), cancellationToken);

    public async Task<StudentVaultExportResult> ExportAsync(
        StudentVaultExportRequest request,
        IProgress<StudentVaultTransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        // If cancellation arrives while waiting, the exception leaves before the try block, so the
        // finally block does not release a gate that was never taken.
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;
        CancellationTokenSource? relockCancellation = null;
        try
        {
            EnsureProtectedSession();
            ValidateExportRequest(request);
            // Repeats the journal, consistency, migration and binding checks; a failed check is
            // returned as a result without throwing, so nothing has been written to the
            // destination yet.
            var inspection = InspectExport(cancellationToken);
            if (!inspection.CanExport)
                return new StudentVaultExportResult(false, inspection.Code, inspection.Message);
            progress?.Report(new(StudentVaultTransferPhase.CheckingVault, 0, 0, "Checking Vault consistency."));

            // Relative paths are resolved to a full path. A path with no directory part, such as a
            // drive root, is reported as an invalid destination.
            var destination = Path.GetFullPath(request.DestinationPath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)
                ?? throw new StudentVaultTransferException(
                    "StudentVaultTransfer.ExportFailed", "Choose a valid backup destination."));
            EnsureFreeSpace(destination, _vault.DatabasePath);
            // The package is written to a uniquely named sibling file, and only a verified file is
            // moved to the destination name. The finally block deletes this file unless publishing
            // cleared temporaryPath.
            temporaryPath = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            // From here a session change to Locked, Failed, Forfeited or another transfer in
            // progress cancels the token. The finally block cancels and disposes the linked
            // source, which also unsubscribes its handler.
            relockCancellation = LinkProtectedSession(cancellationToken);
            var token = relockCancellation.Token;
            progress?.Report(new(
                StudentVaultTransferPhase.DerivingPackageKey,
                0,
                0,
                "Calibrating transfer-password protection."));
            // An explicit iteration count in the request takes precedence; otherwise the package
            // computes one before any lock is taken.
            var iterations = request.Pbkdf2Iterations ?? StudentVaultTransferPackage.CalibrateIterations();
            var summary = await Task.Run(
                () =>
                {
                    // SyncRoot plus one transaction keep the metadata, key wrapper and record rows
                    // from a single consistent view while the package is written. The lock is
                    // released before the slower verification pass.
                    lock (_vault.SyncRoot)
                    {
                        token.ThrowIfCancellationRequested();
                        using var connection = OpenVault(_vault.DatabasePath, false);
                        using var snapshot = connection.BeginTransaction();
                        var source = ReadSnapshotMetadata(connection, snapshot);
                        EnsureMigrationComplete(source.MigrationState);
                        // EnsureSourceBinding can write: an unbound teaching database is bound to
                        // this vault id here before the ids are compared.
                        var binding = EnsureSourceBinding(source.VaultId);
                        var manifest = BuildManifest(source, binding.ExpectedVaultId);
                        progress?.Report(new(
                            StudentVaultTransferPhase.PreparingPackage,
                            0,
                            manifest.RecordCount,
                            "Preparing encrypted package."));
                        using var writer = new StudentVaultTransferPackage.Writer(
                            temporaryPath!, request.TransferPassword, iterations, GetApplicationVersion(),
                            _outputStreams);
                        writer.WriteManifest(manifest);
                        // The master key is unwrapped once per export. The inner finally zeroes it
                        // however the record loop ends.
                        var vmk = UnwrapVmk(connection, snapshot, source.VaultId);
                        try
                        {
                            using var read = connection.CreateCommand();
                            read.Transaction = snapshot;
                            // No scheme filter is needed: ReadSnapshotMetadata failed unless every
                            // row used the current scheme, and the same transaction guarantees the
                            // rows have not changed since. The reference order matches the
                            // manifest descriptors.
                            read.CommandText = """
SELECT reference, owner_kind, owner_id, nonce, ciphertext, authentication_tag,
       payload_schema_version, record_version, created_at_utc
FROM encrypted_student_payloads
ORDER BY reference;
""";
                            using var records = read.ExecuteReader();
                            var exported = 0;
                            while (records.Read())
                            {
                                token.ThrowIfCancellationRequested();
                                var metadata = ReadRecordMetadata(records);
                                // Column indexes follow the SELECT: 3 is the nonce, 4 the
                                // ciphertext and 5 the tag, while ReadRecordMetadata reads 0 to 2
                                // and 6 to 8.
                                var nonce = (byte[])records[3];
                                var ciphertext = (byte[])records[4];
                                var tag = (byte[])records[5];
                                byte[]? payload = null;
                                try
                                {
                                    // The vault id and record metadata are authenticated as
                                    // associated data, so a row whose metadata no longer matches
                                    // fails here and is reported as LocalKeyUnwrapFailed.
                                    payload = DecryptVaultRecord(vmk, source.VaultId, metadata, nonce, ciphertext, tag);
                                    ValidatePayload(payload);
                                    writer.WriteRecord(metadata, payload);
                                }
                                catch (CryptographicException exception)
                                {
                                    throw new StudentVaultTransferException(
                                        "StudentVaultTransfer.LocalKeyUnwrapFailed",
                                        "A local Vault record could not be decrypted.",
                                        exception);
                                }
                                finally
                                {
                                    // The plaintext and raw column buffers are wiped after every
                                    // record, whether it was written or failed.
                                    if (payload is not null) CryptographicOperations.ZeroMemory(payload);
                                    CryptographicOperations.ZeroMemory(nonce);
                                    CryptographicOperations.ZeroMemory(ciphertext);
                                    CryptographicOperations.ZeroMemory(tag);
                                }
                                exported++;
                                progress?.Report(new(
                                    StudentVaultTransferPhase.ExportingRecords,
                                    exported,
                                    manifest.RecordCount,
                                    $"Exporting encrypted record {exported} of {manifest.RecordCount}."));
                            }
                            // Finalizes the package with the manifest count, which was read in the
                            // same transaction as the rows just written.
                            writer.Complete(manifest.RecordCount);
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(vmk);
                        }
                        // This connection only read data, so committing just ends the snapshot
                        // transaction.
                        snapshot.Commit();
                    }

                    progress?.Report(new(
                        StudentVaultTransferPhase.VerifyingPackage,
                        0,
                        0,
                        "Reopening and verifying the encrypted package."));
                    // Reopens the finished temporary file from disk and reads it in full with the
                    // transfer password, outside SyncRoot, so a package that cannot be read back
                    // is never published.
                    using (var verification = new StudentVaultTransferPackage.Reader(temporaryPath!))
                    {
                        // Reads the large payload once. No imported state is published.
                        verification.UnlockAndRead(request.TransferPassword, progress: progress);
                    }
                    // A session lock or cancellation during verification still stops before the
                    // destination file is touched.
                    token.ThrowIfCancellationRequested();
                    AtomicPublish(temporaryPath!, destination);
                    // Once the file has been moved to the destination, clearing the path keeps the
                    // finally block from deleting anything.
                    temporaryPath = null;
                    // The summary returned is the one computed by the inspection at the start of
                    // export.
                    return inspection.Summary!;
                },
                token).ConfigureAwait(false);
            progress?.Report(new(
                StudentVaultTransferPhase.Completed,
                summary?.RecordCount ?? 0,
                summary?.RecordCount ?? 0,
                "Encrypted Student Vault backup exported and verified."));
            try
            {
                _exportReminder?.RecordSuccessfulExport(DateTimeOffset.UtcNow);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // A verified archive is already durable. A future successful export
                // or an explicit reset will retain the value needed for reminders.
            }
            RecordResult("Export completed and verified.");
            return new(
                true,
                "",
                "The encrypted Student Vault backup was exported and verified.",
                summary);
        }
        catch (OperationCanceledException)
        {
            RecordResult("Export canceled safely.");
            return new(
                false,
                "StudentVaultTransfer.ExportCanceled",
                "Export was canceled. The source Vault and previous backup were unchanged.");
        }
        catch (StudentVaultTransferException exception)
        {
            RecordResult(exception.Message);
            return new(false, exception.Code, exception.Message);
        }
        catch
        {
            RecordResult("Export failed safely.");
            return new(
                false,
                "StudentVaultTransfer.ExportFailed",
                "The encrypted Student Vault backup could not be created. Existing data was unchanged.");
        }
        finally
        {
            // Cancelling the linked source fires its registration, which detaches the session
            // handler before the source is disposed.
            relockCancellation?.Cancel();
            relockCancellation?.Dispose();
            DeleteFileBestEffort(temporaryPath);
            _operation.Release();
        }
    }
    /// <summary>
    /// Opens only the package header, so no password is needed. Every read failure becomes an
    /// unsupported result; only a cancellation before start, which is checked outside the try,
    /// surfaces as a cancelled task.
    /// </summary>
    public Task<StudentVaultPackageInspectionResult> InspectHeaderAsync(
        string packagePath,
        CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var reader = new StudentVaultTransferPackage.Reader(packagePath);
                return reader.Inspection;
            }
            catch (StudentVaultTransferException exception)
            {
                return new StudentVaultPackageInspectionResult(
                    false, default, "", 0, exception.Code, exception.Message);
            }
            catch
            {
                return new StudentVaultPackageInspectionResult(
                    false,
                    default,
                    "",
                    0,
                    "StudentVaultTransfer.PackageInvalid",
                    "The Student Vault package could not be read.");
            }
        }, cancellationToken);

    /// <summary>
    /// Checks a package end to end without touching the local vault or the binding. It needs an
    /// unlocked session and holds the operation gate for its whole run.
    /// </summary>
    public async Task<StudentVaultPackageVerificationResult> VerifyAsync(
        StudentVaultPackageUnlockMaterial unlockMaterial,
        IProgress<StudentVaultTransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        CancellationTokenSource? relockCancellation = null;
        try
        {
            EnsureProtectedSession();
            relockCancellation = LinkProtectedSession(cancellationToken);
            var summary = await Task.Run(
                () =>
                {
                    progress?.Report(new(
                        StudentVaultTransferPhase.ReadingPackage,
                        0,
                        0,
                        "Reading encrypted package."));
                    using var reader = new StudentVaultTransferPackage.Reader(unlockMaterial.PackagePath);
                    progress?.Report(new(
                        StudentVaultTransferPhase.UnlockingPackage,
                        0,
                        0,
                        "Unlocking package."));
                    // Reads the entire package with the password. Any exception it raises is
                    // turned into one of the failure results below.
                    var manifest = reader.UnlockAndRead(
                        unlockMaterial.TransferPassword,
                        progress: progress);
                    return ToSummary(
                        manifest,
                        "Package verified; binding is evaluated only during import.");
                },
                relockCancellation.Token).ConfigureAwait(false);
            RecordResult("Backup verification completed.");
            return new(
                true,
                "",
                "The encrypted Student Vault backup is complete and authentic.",
                summary);
        }
        catch (OperationCanceledException)
        {
            return new(
                false,
                "StudentVaultTransfer.Canceled",
                "Backup verification was canceled.");
        }
        catch (StudentVaultTransferException exception)
        {
            RecordResult(exception.Message);
            return new(false, exception.Code, exception.Message);
        }
        catch
        {
            return new(
                false,
                "StudentVaultTransfer.PackageInvalid",
                "The Student Vault backup could not be verified.");
        }
        finally
        {
            relockCancellation?.Cancel();
            relockCancellation?.Dispose();
            _operation.Release();
        }
    }

    /// <summary>
    /// Combines the header check with a description of the local vault. The header alone decides
    /// whether the result is supported, and the local read reports failures as text.
    /// </summary>
    public async Task<StudentVaultImportInspectionResult> InspectAsync(
        string packagePath,
        CancellationToken cancellationToken)
    {
        var header = await InspectHeaderAsync(packagePath, cancellationToken).ConfigureAwait(false);
        var destination = ReadDestinationState();
        return new(header.IsSupported, header, destination.Display, header.Code, header.Message);
    }

    /// <summary>
    /// Decrypts the package with no record callback, then applies the same binding and
    /// destination-policy checks as ImportAsync without writing anything. It does not take the
    /// operation gate.
    /// </summary>
    public Task<StudentVaultImportPreviewResult> UnlockAndPreviewAsync(
        StudentVaultPackageUnlockMaterial unlockMaterial,
        CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            try
            {
                EnsureProtectedSession();
                using var reader = new StudentVaultTransferPackage.Reader(unlockMaterial.PackagePath);
                var header = reader.Inspection;
                if (!reader.TryUnlockAndRead(
                    unlockMaterial.TransferPassword,
                    null,
                    null,
                    out var manifest))
                    return FailedImportPreview(
                        "StudentVaultTransfer.PackageUnlockFailed",
                        "The transfer password is incorrect or the package header was modified.");
                var destination = ReadDestinationState();
                var bindingEvaluation = EvaluatePackageBinding(manifest);
                var policy = EvaluateDestinationPolicy(manifest, destination);
                // A binding failure wins over the policy. For example, binding allowed with policy
                // TargetNotEmpty gives that code and available false. Binding allowed with an
                // empty policy code, from an empty or same-vault destination, gives available
                // true, although a same-vault import still needs confirmation.
                var code = bindingEvaluation.Allowed ? policy.Code : bindingEvaluation.Code;
                var available = bindingEvaluation.Allowed
                    && code is not ("StudentVaultTransfer.TargetNotEmpty"
                        or "StudentVaultTransfer.DivergentVault");
                return new StudentVaultImportPreviewResult(
                    available,
                    header.CreatedAtUtc,
                    header.ApplicationVersion,
                    ToSummary(
                        manifest,
                        bindingEvaluation.Status),
                    bindingEvaluation.Status,
                    destination.Display,
                    policy.Action,
                    code,
                    bindingEvaluation.Allowed ? policy.Message : bindingEvaluation.Message);
            }
            catch (StudentVaultTransferException exception)
            {
                return FailedImportPreview(exception.Code, exception.Message);
            }
            catch (CryptographicException)
            {
                return FailedImportPreview(
                    "StudentVaultTransfer.PackageUnlockFailed",
                    "The transfer password is incorrect or the package could not be authenticated.");
            }
            catch
            {
                return FailedImportPreview(
                    "StudentVaultTransfer.PackageInvalid",
                    "The Student Vault package could not be opened. No local Vault data was changed.");
            }
        }, cancellationToken);

    /// <summary>
    /// Fields that were never evaluated are filled with fixed placeholder text so the preview can
    /// still be shown.
    /// </summary>
    private static StudentVaultImportPreviewResult FailedImportPreview(string code, string message)
        => new(false, default, "", null, "Not checked", "Not changed", "Choose another package or password.", code, message);
    /// <summary>
    /// Runs in two phases. First, on the thread pool, it validates the package and builds and
    /// verifies the staged vault, advancing the journal after each step. Then, under SyncRoot, it
    /// swaps the staging file in and checks the new file, binding and cross-store consistency,
    /// rolling back if any of that fails.
    /// </summary>
    public async Task<StudentVaultImportResult> ImportAsync(
        StudentVaultImportRequest request,
        IProgress<StudentVaultTransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        CancellationTokenSource? relockCancellation = null;
        // activationStarted becomes true just before the live file can change, and the catch
        // blocks use it to decide whether recovery must run. rollbackPerformed stops a second
        // restore after the activation catch has already restored.
        var activationStarted = false;
        var rollbackPerformed = false;
        byte[]? destinationVmk = null;
        try
        {
            EnsureProtectedSession();
            // An interrupted earlier activation is resolved first. If it needs manual recovery,
            // the import stops before the package is even opened.
            var recovery = RecoverIncompleteActivation();
            if (!recovery.Success)
                return new(false, recovery.Code, recovery.Message, RollbackPerformed: recovery.RollbackPerformed);
            relockCancellation = LinkProtectedSession(cancellationToken);
            var token = relockCancellation.Token;
            // Removes any staging file left by an earlier attempt so the staged vault starts from
            // nothing.
            DeleteFileBestEffort(_stagingPath);
            // Complete package integrity, binding, policy, and count
            // reconciliation all happen before the staged database is changed.
            StudentVaultTransferManifest? importedManifest = null;
            // The destination state is read once, before the package work, and decides both the
            // policy and which key the staged vault uses.
            var destinationState = ReadDestinationState();
            var destinationVaultId = "";
            ActivationJournal? journal = null;
            await Task.Run(() =>
            {
                progress?.Report(new(
                StudentVaultTransferPhase.ValidatingPackage,
                0,
                0,
                "Validating the complete encrypted package."));
                using (var preflight = new StudentVaultTransferPackage.Reader(request.UnlockMaterial.PackagePath))
                {
                    // First full pass: it decrypts and authenticates the whole package and returns
                    // its manifest, with nothing yet written locally.
                    importedManifest = preflight.UnlockAndRead(
                        request.UnlockMaterial.TransferPassword,
                        progress: progress);
                    token.ThrowIfCancellationRequested();
                    var bindingEvaluation = EvaluatePackageBinding(importedManifest);
                    if (!bindingEvaluation.Allowed)
                        throw new StudentVaultTransferException(
                            bindingEvaluation.Code,
                            bindingEvaluation.Message);
                    var policy = EvaluateDestinationPolicy(importedManifest, destinationState);
                    EnforceDestinationConfirmation(policy, request);
                    destinationVaultId = importedManifest.LogicalVaultId;
                    // A local vault that already holds records of the same logical vault id keeps
                    // its existing master key; otherwise a fresh random 32-byte key is generated.
                    // For example, restoring vault A over a non-empty vault A reuses A's key,
                    // while importing into an empty or different vault gets a new key.
                    destinationVmk = destinationState.RecordCount > 0
                        && string.Equals(destinationState.VaultId, importedManifest.LogicalVaultId, StringComparison.Ordinal)
                        ? ReadCurrentVmk()
                        : RandomNumberGenerator.GetBytes(32);
                    journal = new ActivationJournal
                    {
                        OperationId = Guid.NewGuid().ToString("N"),
                        Stage = ActivationStage.PackageValidated,
                        ExpectedVaultId = importedManifest.LogicalVaultId,
                        OldVaultFingerprint = FingerprintFile(_vault.DatabasePath),
                        OldBindingId = ReadBinding().ExpectedVaultId,
                        StartedAtUtc = DateTimeOffset.UtcNow,
                        UpdatedAtUtc = DateTimeOffset.UtcNow,
                        SafeFailureCode = ""
                    };
                    WriteJournal(journal);
                    // The journal is on disk before the first injected fault point, so each
                    // failure from here on is visible to recovery.
                    _faults.ThrowIfRequested(nameof(ActivationStage.PackageValidated));
                    progress?.Report(new(
                        StudentVaultTransferPhase.PreparingStagedVault,
                        0,
                        0,
                        "Preparing encrypted staged Vault."));
                    CreateStagedVault(_stagingPath, destinationVaultId, destinationVmk);
                    Advance(journal, ActivationStage.StagingCreated);
                    _faults.ThrowIfRequested(nameof(ActivationStage.StagingCreated));
                    // Second full pass: it reopens the package and streams each record through the
                    // callback. Comparing its manifest with the first pass afterwards detects a
                    // file that changed between the two reads.
                    using var source = new StudentVaultTransferPackage.Reader(
                        request.UnlockMaterial.PackagePath);
                    var importedCount = 0;
                    var verifiedManifest = source.UnlockAndRead(
                        request.UnlockMaterial.TransferPassword,
                        (metadata, payload) =>
                        {
                            token.ThrowIfCancellationRequested();
                            ValidatePayload(payload);
                            // Encrypts the record under the destination key and vault id, commits
                            // it in its own transaction, and only after decrypting it back and
                            // comparing the bytes.
                            InsertAndVerifyStagedRecord(
                                _stagingPath,
                                destinationVaultId,
                                destinationVmk!,
                                metadata,
                                payload);
                            importedCount++;
                            progress?.Report(new(
                                StudentVaultTransferPhase.ReencryptingProtectedData,
                                importedCount,
                                importedManifest.RecordCount,
                                $"Re-encrypting protected record {importedCount} of {importedManifest.RecordCount}."));
                        },
                        progress);
                    // Compares vault id, count and descriptor fingerprint between the two passes;
                    // any difference rejects the package before the staged vault is verified.
                    if (!ManifestIdentityEquals(importedManifest, verifiedManifest))
                        throw new StudentVaultTransferException(
                            "StudentVaultTransfer.PackageTampered",
                            "The package changed between validation and import.");
                }

                Advance(journal, ActivationStage.RecordsImported);
                _faults.ThrowIfRequested(nameof(ActivationStage.RecordsImported));
                progress?.Report(new(
                    StudentVaultTransferPhase.VerifyingStagedVault,
                    0,
                    0,
                    "Verifying staged Vault decryptability and counts."));
                // Re-reads the whole staged file and checks order, identity, decryptability and
                // JSON shape against the manifest before its hash is recorded.
                VerifyStagedVault(_stagingPath, destinationVaultId, destinationVmk!, importedManifest);
                // Recovery uses this hash at RollbackPrepared to tell whether the live file is
                // already the staged one.
                journal.StagedVaultFingerprint = FingerprintFile(_stagingPath);
                Advance(journal, ActivationStage.StagingVerified);
                _faults.ThrowIfRequested(nameof(ActivationStage.StagingVerified));
            }, token).ConfigureAwait(false);
            // Null checks here let the code below rely on values that were assigned inside the
            // lambda.
            if (importedManifest is null || destinationVmk is null || journal is null)
                throw new StudentVaultTransferException(
                    "StudentVaultTransfer.StagingFailed",
                    "The staged Vault was not prepared.");

            progress?.Report(new(
                StudentVaultTransferPhase.PreparingActivation,
                0,
                0,
                "Preparing crash-safe activation."));
            // Every step that changes the live vault runs under SyncRoot, the same lock this class
            // takes whenever it reads the vault.
            lock (_vault.SyncRoot)
            {
                token.ThrowIfCancellationRequested();
                journal.Stage = ActivationStage.RollbackPrepared;
                WriteJournal(journal);
                _faults.ThrowIfRequested(nameof(ActivationStage.RollbackPrepared));
                // Set before the old rollback file is deleted and the replace runs, so any failure
                // from here on sends the catch blocks into recovery.
                activationStarted = true;
                DeleteFileBestEffort(_rollbackPath);
                // File.Replace moves the verified staging file over the live Vault and keeps the
                // previous live file as the rollback copy in one step. The journal was already
                // advanced to RollbackPrepared, so a crash after this line is seen by recovery as
                // a stage at or past RollbackPrepared with a rollback file present. Where no live
                // Vault exists yet, an empty file stands in for it, since the replace needs one.
                if (!File.Exists(_vault.DatabasePath)) File.WriteAllBytes(_vault.DatabasePath, []);
                File.Replace(_stagingPath, _vault.DatabasePath, _rollbackPath, true);
                // Records the hash of the previous vault as it sits in the rollback copy.
                journal.RollbackVaultFingerprint = FingerprintFile(_rollbackPath);
                Advance(journal, ActivationStage.VaultActivated);
                _faults.ThrowIfRequested(nameof(ActivationStage.VaultActivated));
                // Any failure after the swap, including a failed consistency check, restores the
                // rollback copy in the catch below and rethrows.
                try
                {
                    VerifyStagedVault(
                        _vault.DatabasePath,
                        destinationVaultId,
                        destinationVmk!,
                        importedManifest);
                    Advance(journal, ActivationStage.KeyWrapperActivated);
                    _faults.ThrowIfRequested(nameof(ActivationStage.KeyWrapperActivated));
                    // The teaching database is pointed at the imported id only after the live file
                    // has been re-verified; a rollback restores journal.OldBindingId.
                    UpdateBinding(destinationVaultId);
                    // The Vault judged at start whether its file matches the binding; both changed since.
                    _vault.ReinitializeForTeachingDatabase(_teachingDatabase);
                    Advance(journal, ActivationStage.TeachingBindingUpdated);
                    _faults.ThrowIfRequested(nameof(ActivationStage.TeachingBindingUpdated));
                    progress?.Report(new(
                        StudentVaultTransferPhase.ReopeningAndVerifying,
                        0,
                        0,
                        "Reopening and verifying the activated Vault."));
                    // Cross-store consistency is checked against the reinitialized vault; an
                    // inconsistent result throws and triggers the rollback below.
                    var consistency = _consistency.Inspect(StudentDataVaultDiagnosticMode.Manual);
                    if (!consistency.IsConsistent)
                        throw new StudentVaultTransferException(
                            "StudentVaultTransfer.ActivationFailed",
                            "The activated Vault did not pass cross-store consistency verification.");
                    Advance(journal, ActivationStage.ReopenVerified);
                    _faults.ThrowIfRequested(nameof(ActivationStage.ReopenVerified));
                    // ReopenVerified and then Completed are written in turn, so the journal ends
                    // Completed and later exports are no longer blocked.
                    Advance(journal, ActivationStage.Completed);
                }
                catch
                {
                    // Restoring here leaves the journal Completed, and rollbackPerformed keeps the
                    // outer catch blocks from running recovery again.
                    RestoreRollback(journal);
                    rollbackPerformed = true;
                    throw;
                }
            }
            // The key is zeroed as soon as activation succeeds rather than waiting for the finally
            // block.
            if (destinationVmk is not null)
            {
                CryptographicOperations.ZeroMemory(destinationVmk);
                destinationVmk = null;
            }
            progress?.Report(new(
                StudentVaultTransferPhase.Completed,
                importedManifest.RecordCount,
                importedManifest.RecordCount,
                "Imported Vault activated and verified."));
            RecordResult("Import, destination rekey, activation, and reopen verification completed.");
            return new(
                true,
                "",
                "The encrypted Student Vault was imported, re-encrypted for this Windows profile, activated, and verified.",
                ToSummary(importedManifest, "Teaching database binding matches."),
                false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation after activation began runs recovery, which restores the previous vault
            // if the swap happened. Before that point the journal keeps its last stage until the
            // next import's recovery closes it, and export inspection refuses to run in the
            // meantime.
            if (activationStarted)
            {
                var recovery = RecoverIncompleteActivation();
                rollbackPerformed |= recovery.RollbackPerformed;
            }
            RecordResult("Import canceled safely.");
            return new(
                false,
                "StudentVaultTransfer.Canceled",
                "Import was canceled. The previously active Vault remains available.",
                RollbackPerformed: rollbackPerformed);
        }
        catch (StudentVaultTransferException exception)
        {
            // A rollback already done in the activation catch is not repeated here.
            if (activationStarted && !rollbackPerformed)
            {
                var recovery = RecoverIncompleteActivation();
                rollbackPerformed = recovery.RollbackPerformed;
            }
            RecordResult(exception.Message);
            return new(false, exception.Code, exception.Message, RollbackPerformed: rollbackPerformed);
        }
        catch
        {
            if (activationStarted && !rollbackPerformed)
            {
                var recovery = RecoverIncompleteActivation();
                rollbackPerformed = recovery.RollbackPerformed;
            }
            RecordResult("Import failed safely.");
            return new(
                false,
                "StudentVaultTransfer.UnknownFailure",
                "The Student Vault import failed. Recovery preserved the previous Vault when activation had begun.",
                RollbackPerformed: rollbackPerformed);
        }
        finally
        {
            relockCancellation?.Cancel();
            relockCancellation?.Dispose();
            if (destinationVmk is not null) CryptographicOperations.ZeroMemory(destinationVmk);
            DeleteFileBestEffort(_stagingPath);
            _operation.Release();
        }
    }

    /// <summary>
    /// Builds a status snapshot from the vault, the binding, the consistency report and the
    /// journal. A consistency inspection that throws shows as Unavailable instead of failing the
    /// status call.
    /// </summary>
    public StudentVaultTransferStatus GetStatus()
    {
        if (!_vault.Availability.IsAvailable)
        {
            var teachingBindingIdForAvailabilityFailure = "";
            try { teachingBindingIdForAvailabilityFailure = ReadBinding().ExpectedVaultId; }
            catch (Exception exception)
                when (exception is SqliteException
                    or IOException
                    or UnauthorizedAccessException) { /* safe unavailable state */ }
            // The vault's own id cannot be read here, so the binding column only says whether the
            // teaching database holds any id at all.
            return new(false, "AES-256-GCM", "Windows DPAPI Current User", "",
                !string.IsNullOrEmpty(teachingBindingIdForAvailabilityFailure)
                    ? "Missing or mismatched" : "Unavailable", "Unavailable",
                "Password-encrypted .taivault v1 supported", _vault.Availability.SafeMessage,
                null, ActivationStage.None.ToString(), File.Exists(_stagingPath),
                File.Exists(_rollbackPath));
        }
        var destination = ReadDestinationState();
        var binding = ReadBinding();
        StudentDataVaultConsistencyReport? consistency = null;
        try { consistency = _consistency.Inspect(StudentDataVaultDiagnosticMode.Manual); }
        catch { /* Status remains safe if diagnostics are unavailable. */ }
        var journal = ReadJournal();
        return new(
            true,
            "AES-256-GCM",
            "Windows DPAPI Current User",
            ShortId(destination.VaultId),
            string.IsNullOrEmpty(binding.ExpectedVaultId)
                ? "Unbound"
                : (string.Equals(binding.ExpectedVaultId, destination.VaultId, StringComparison.Ordinal)
                    ? "Matching"
                    : "Missing or mismatched"),
            consistency is null ? "Unavailable" : consistency.IsConsistent ? "Consistent" : "Needs attention",
            "Password-encrypted .taivault v1 supported",
            _lastResult,
            _lastOperationUtc,
            (journal?.Stage ?? ActivationStage.None).ToString(),
            File.Exists(_stagingPath),
            File.Exists(_rollbackPath));
    }

    /// <summary>
    /// Binds an unbound teaching database to the local Vault at startup. A database bound to a
    /// different Vault is reported, never rebound.
    /// </summary>
    public StudentVaultStartupBindingResult EnsureStartupBinding()
    {
        // Nothing is read or written when the vault reports itself unavailable.
        if (!_vault.Availability.IsAvailable)
            return new(false, false, _vault.Availability.SafeMessage);
        var vaultId = ReadDestinationState().VaultId;
        var binding = ReadBinding();
        if (string.IsNullOrEmpty(binding.ExpectedVaultId))
        {
            UpdateBinding(vaultId);
            return new(true, true, "The teaching database is now bound to this Student Vault.");
        }
        return string.Equals(binding.ExpectedVaultId, vaultId, StringComparison.Ordinal)
            ? new(true, false, "The teaching database matches this Student Vault.")
            : new(false, false, "The teaching database is bound to a different Student Vault.");
    }

    /// <summary>
    /// Uses the journal stage and file hashes to choose one of three outcomes: discard staging,
    /// restore the rollback copy, or mark the journal RecoveryRequired. Every branch rewrites the
    /// journal, except when no journal exists or the last one finished.
    /// </summary>
    public StudentVaultActivationRecoveryResult RecoverIncompleteActivation()
    {
        var journal = ReadJournal();
        if (journal is null || journal.Stage is ActivationStage.None or ActivationStage.Completed)
            return new(true, "", "No incomplete Student Vault activation requires recovery.", false);
        lock (_vault.SyncRoot)
        {
            try
            {
                // Stages before RollbackPrepared never touched the live Vault, so recovery only
                // discards the staging file. RollbackPrepared lands here only while the live file
                // is not the staged one, meaning the replace has not run.
                if (journal.Stage < ActivationStage.RollbackPrepared
                    || (journal.Stage == ActivationStage.RollbackPrepared
                        && !string.Equals(FingerprintFile(_vault.DatabasePath), journal.StagedVaultFingerprint, StringComparison.Ordinal)))
                {
                    // After the staging file is removed, the journal is closed as Completed with a
                    // Canceled code, so later exports and imports can proceed.
                    DeleteFileBestEffort(_stagingPath);
                    journal.Stage = ActivationStage.Completed;
                    journal.SafeFailureCode = "StudentVaultTransfer.Canceled";
                    WriteJournal(journal);
                    return new(true, "", "An incomplete staged import was removed; the active Vault was unchanged.", false);
                }
                // From the swap onward, a restore needs both the rollback file and an operation
                // id. A journal that could not be parsed reads as RecoveryRequired with an empty
                // id, so it always stops here.
                if (!File.Exists(_rollbackPath) || journal.OperationId.Length == 0)
                {
                    journal.Stage = ActivationStage.RecoveryRequired;
                    journal.SafeFailureCode = "StudentVaultTransfer.RecoveryRequired";
                    WriteJournal(journal);
                    return new(false, "StudentVaultTransfer.RecoveryRequired",
                        "Protected data access is blocked because activation recovery requires the preserved Vault copies.",
                        false);
                }
                // RestoreRollback puts back the old file and binding and closes the journal as
                // Completed.
                RestoreRollback(journal);
                return new(true, "", "The previous Student Vault and teaching binding were restored after an interrupted activation.", true);
            }
            catch
            {
                // A throw from the restore is recorded as RollbackFailed with stage
                // RecoveryRequired, which keeps export blocked until the state is resolved.
                journal.Stage = ActivationStage.RecoveryRequired;
                journal.SafeFailureCode = "StudentVaultTransfer.RollbackFailed";
                WriteJournal(journal);
                return new(false, "StudentVaultTransfer.RollbackFailed",
                    "Automatic Student Vault rollback could not be verified. Both available copies were retained for recovery.",
                    false);
            }
        }
    }

    /// <summary>
    /// An unfinished activation is reported before the consistency check, so export waits until
    /// recovery has settled which file is live. The vault is then read under SyncRoot in one
    /// transaction.
    /// </summary>
    private StudentVaultExportInspectionResult InspectExport(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            EnsureProtectedSession();
            var journal = ReadJournal();
            if (journal is not null and not { Stage: ActivationStage.None }
                and not { Stage: ActivationStage.Completed })
                return new(false, default, "StudentVaultTransfer.RecoveryRequired",
                    "Resolve the incomplete Student Vault activation before exporting.");
            if (!_consistency.Inspect(StudentDataVaultDiagnosticMode.Manual).IsConsistent)
                return new(false, default, "StudentVaultTransfer.VaultInconsistent",
                    "The Student Data Vault consistency check found issues. Export did not omit any records.");
            lock (_vault.SyncRoot)
            {
                using var connection = OpenVault(_vault.DatabasePath, false);
                using var transaction = connection.BeginTransaction();
                var snapshot = ReadSnapshotMetadata(connection, transaction);
                EnsureMigrationComplete(snapshot.MigrationState);
                // Inspection can also write: an unbound teaching database is bound to this vault
                // id here.
                var binding = EnsureSourceBinding(snapshot.VaultId);
                var manifest = BuildManifest(snapshot, binding.ExpectedVaultId);
                return new(
                    true,
                    ToSummary(manifest, "Teaching database binding matches the local Vault."),
                    "",
                    "The local Student Vault is ready for encrypted export.");
            }
        }
        catch (StudentVaultTransferException exception)
        {
            return new(false, default, exception.Code, exception.Message);
        }
        catch
        {
            return new(
                false,
                default,
                "StudentVaultTransfer.LocalVaultUnavailable",
                "The local Student Vault could not be inspected.");
        }
    }

    /// <summary>
    /// PasswordNotConfigured is let through along with Unlocked.
    /// </summary>
    private void EnsureProtectedSession()
    {
        var state = _session.CurrentState;
        // Any other state, such as Locked or another transfer in progress, stops the call before
        // any work begins.
        if (state is not ProtectedContentSessionState.Unlocked
            and not ProtectedContentSessionState.PasswordNotConfigured)
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.ProtectedSessionRequired",
                "Unlock protected content before transferring the Student Vault.");
    }

    /// <summary>
    /// Returns a source that cancels when the caller's token does or when the session moves to
    /// Locked, PortableTransferInProgress, Failed or Forfeited.
    /// </summary>
    private CancellationTokenSource LinkProtectedSession(CancellationToken external)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(external);
        void Handler(object? _, ProtectedContentSessionChangedEventArgs args)
        {
            if (args.State is ProtectedContentSessionState.Locked
                or ProtectedContentSessionState.PortableTransferInProgress
                or ProtectedContentSessionState.Failed
                or ProtectedContentSessionState.Forfeited)
                linked.Cancel();
        }
        _session.StateChanged += Handler;
        // The registration runs when the linked token is cancelled, so cancelling the source in
        // the callers' finally blocks detaches the handler from the session event.
        linked.Token.Register(() => _session.StateChanged -= Handler);
        return linked;
    }

    /// <summary>
    /// Checks run in order: the extension, then a password of at least 12 UTF-16 characters, then
    /// an exact ordinal match with the confirmation. For example, "report.TAIVAULT" passes the
    /// first check because the extension comparison ignores case.
    /// </summary>
    private static void ValidateExportRequest(StudentVaultExportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.DestinationPath)
            || !string.Equals(
                Path.GetExtension(request.DestinationPath),
                ".taivault",
                StringComparison.OrdinalIgnoreCase))
            throw new StudentVaultTransferException("StudentVaultTransfer.ExportFailed", "Choose a destination ending in .taivault.");
        if (request.TransferPassword is null || request.TransferPassword.Length < 12)
            throw new StudentVaultTransferException("StudentVaultTransfer.ExportFailed", "Use at least 12 characters for the transfer password.");
        if (!string.Equals(
            request.TransferPassword,
            request.TransferPasswordConfirmation,
            StringComparison.Ordinal))
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.ExportFailed",
                "The transfer password confirmation does not match.");
    }

    /// <summary>
    /// Requires the larger of 64 MiB and twice the source vault plus 16 MiB. For example, a 100 MiB
    /// vault needs 216 MiB free, while a 10 MiB vault needs 64 MiB because 36 MiB is lower. A path
    /// with no root or a drive that is not ready skips the check.
    /// </summary>
    private static void EnsureFreeSpace(string destination, string sourceVaultPath)
    {
        var root = Path.GetPathRoot(destination);
        if (string.IsNullOrEmpty(root)) return;
        var drive = new DriveInfo(root);
        var sourceBytes = File.Exists(sourceVaultPath) ? new FileInfo(sourceVaultPath).Length : 0L;
        var requiredBytes = Math.Max(64L * 1024 * 1024, checked(sourceBytes * 2 + 16L * 1024 * 1024));
        if (drive.IsReady && drive.AvailableFreeSpace < requiredBytes)
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.ExportFailed",
                "The backup destination does not have enough free space.");
    }

    /// <summary>
    /// An existing backup is swapped out with File.Replace, which keeps a uniquely named copy that
    /// is deleted after success. If the replace throws and the destination has vanished, that copy
    /// is moved back before rethrowing. With no existing file a plain move is used, and it throws
    /// if a file appears at the destination in between.
    /// </summary>
    private static void AtomicPublish(string temporaryPath, string destination)
    {
        if (File.Exists(destination))
        {
            var previous = destination + ".previous-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Replace(temporaryPath, destination, previous, true);
                DeleteFileBestEffort(previous);
            }
            catch
            {
                if (File.Exists(previous) && !File.Exists(destination))
                    File.Move(previous, destination);
                throw;
            }
        }
        else
        {
            File.Move(temporaryPath, destination);
        }
    }

    /// <summary>
    /// Reads the singleton metadata row, then the descriptors of rows in the current scheme in
    /// reference order, and compares that count with all rows. For example, 10 rows of which 9 use
    /// sdv2-aes256-gcm gives 9 against 10, which throws ActiveMigration.
    /// </summary>
    private VaultSnapshot ReadSnapshotMetadata(
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        using var metadataCommand = connection.CreateCommand();
        metadataCommand.Transaction = transaction;
        metadataCommand.CommandText =
            "SELECT vault_id, migration_state FROM student_vault_metadata WHERE singleton=1;";
        using var reader = metadataCommand.ExecuteReader();
        if (!reader.Read())
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.LocalVaultUnavailable",
                "The local Vault identity is unavailable.");
        // The id and migration state are both read as non-null text; a missing metadata row has
        // already thrown LocalVaultUnavailable above.
        var vaultId = reader.GetString(0);
        var migrationState = reader.GetString(1);
        reader.Close();
        using var recordCommand = connection.CreateCommand();
        recordCommand.Transaction = transaction;
        recordCommand.CommandText = """
SELECT reference, owner_kind, owner_id, payload_schema_version, record_version, created_at_utc
FROM encrypted_student_payloads
WHERE encryption_scheme=$scheme
ORDER BY reference;
""";
        recordCommand.Parameters.AddWithValue("$scheme", "sdv2-aes256-gcm");
        using var records = recordCommand.ExecuteReader();
        var descriptors = new List<StudentVaultTransferRecordMetadata>();
        while (records.Read())
        {
            descriptors.Add(new StudentVaultTransferRecordMetadata
            {
                Reference = records.GetString(0),
                OwnerKind = records.GetString(1),
                OwnerId = records.GetString(2),
                PayloadSchemaVersion = records.GetInt32(3),
                RecordVersion = records.GetInt32(4),
                CreatedAtUtc = ParseTimestamp(records.GetString(5))
            });
        }
        using var totalCommand = connection.CreateCommand();
        totalCommand.Transaction = transaction;
        totalCommand.CommandText = "SELECT COUNT(*) FROM encrypted_student_payloads;";
        if (Convert.ToInt32(totalCommand.ExecuteScalar(), CultureInfo.InvariantCulture) != descriptors.Count)
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.ActiveMigration",
                "The Vault still contains records outside the current encryption envelope.");
        return new(vaultId, migrationState, descriptors);
    }

    /// <summary>
    /// PayloadTypeCounts groups descriptors by owner kind with ordinal keys, so kinds [a, a, b]
    /// give {a: 2, b: 1}. The binding id stored is the teaching database's expected id.
    /// </summary>
    private static StudentVaultTransferManifest BuildManifest(
        VaultSnapshot snapshot,
        string bindingId) => new()
        {
            LogicalVaultId = snapshot.VaultId,
            TeachingDatabaseBindingId = bindingId,
            RecordCount = snapshot.Records.Count,
            RecordDescriptors = snapshot.Records,
            PayloadTypeCounts = snapshot.Records
                .GroupBy(x => x.OwnerKind, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal),
            SourceApplicationVersion = GetApplicationVersion(),
            ExportedAtUtc = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// The summary exposes only a short hash of the vault id, never the full id.
    /// </summary>
    private static StudentVaultTransferSummary ToSummary(
        StudentVaultTransferManifest manifest,
        string bindingStatus)
        => new(
            ShortId(manifest.LogicalVaultId),
            manifest.RecordCount,
            manifest.PayloadTypeCounts,
            manifest.VaultSchemaVersion,
            bindingStatus);

    /// <summary>
    /// Expects the nine-column layout used by the export and verification queries, with metadata in
    /// columns 0 to 2 and 6 to 8.
    /// </summary>
    private static StudentVaultTransferRecordMetadata ReadRecordMetadata(SqliteDataReader reader)
        => new()
        {
            Reference = reader.GetString(0),
            OwnerKind = reader.GetString(1),
            OwnerId = reader.GetString(2),
            PayloadSchemaVersion = reader.GetInt32(6),
            RecordVersion = reader.GetInt32(7),
            CreatedAtUtc = ParseTimestamp(reader.GetString(8))
        };

    /// <summary>
    /// Reads the wrapped key for this vault id, unprotects it through the vault's KeyProtector and
    /// accepts only 32 bytes. The caller owns the returned array and must zero it; the wrapped copy
    /// is zeroed here. Any other exception from unprotecting becomes LocalKeyUnwrapFailed.
    /// </summary>
    private byte[] UnwrapVmk(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string vaultId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT dpapi_wrapped_vmk FROM student_vault_key_wrappers WHERE vault_id=$id;";
        command.Parameters.AddWithValue("$id", vaultId);
        var wrapped = command.ExecuteScalar() as byte[]
            ?? throw new StudentVaultTransferException(
                "StudentVaultTransfer.LocalKeyUnwrapFailed",
                "The local Vault key wrapper is missing.");
        try
        {
            var vmk = _vault.KeyProtector.Unprotect(wrapped);
            if (vmk.Length != 32)
            {
                CryptographicOperations.ZeroMemory(vmk);
                throw new StudentVaultTransferException(
                    "StudentVaultTransfer.LocalKeyUnwrapFailed",
                    "The local Vault key wrapper is invalid.");
            }
            return vmk;
        }
        catch (StudentVaultTransferException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.LocalKeyUnwrapFailed",
                "The local Vault key could not be unlocked for this Windows profile.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapped);
        }
    }

    /// <summary>
    /// Opens its own connection under SyncRoot; import calls it to reuse the live key when
    /// restoring the same logical vault.
    /// </summary>
    private byte[] ReadCurrentVmk()
    {
        lock (_vault.SyncRoot)
        {
            using var connection = OpenVault(_vault.DatabasePath, false);
            using var transaction = connection.BeginTransaction();
            var snapshot = ReadSnapshotMetadata(connection, transaction);
            return UnwrapVmk(connection, transaction, snapshot.VaultId);
        }
    }

    /// <summary>
    /// AES-GCM with a 16-byte tag, so the plaintext is as long as the ciphertext. A wrong key,
    /// nonce, tag or associated data throws CryptographicException.
    /// </summary>
    private static byte[] DecryptVaultRecord(
        byte[] vmk,
        string vaultId,
        StudentVaultTransferRecordMetadata metadata,
        byte[] nonce,
        byte[] ciphertext,
        byte[] tag)
    {
        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(vmk, 16);
        aes.Decrypt(nonce, ciphertext, tag, plaintext, VaultAad(vaultId, metadata));
        return plaintext;
    }

    /// <summary>
    /// Each record gets a fresh random 12-byte nonce, and the returned holder zeroes all three
    /// arrays on Dispose.
    /// </summary>
    private static EncryptedVaultRecord EncryptVaultRecord(
        byte[] vmk,
        string vaultId,
        StudentVaultTransferRecordMetadata metadata,
        ReadOnlySpan<byte> plaintext)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(vmk, 16);
        aes.Encrypt(nonce, plaintext, ciphertext, tag, VaultAad(vaultId, metadata));
        return new(nonce, ciphertext, tag);
    }

    /// <summary>
    /// Binds the vault id, reference, owner kind, schema version and record version. For example,
    /// vault "v1", reference "r9", kind "note", schema 2 and version 3 give "v1|r9|note|2|3".
    /// OwnerId and CreatedAtUtc are not in it; RecordIdentityEquals compares those during staged
    /// verification.
    /// </summary>
    private static byte[] VaultAad(string vaultId, StudentVaultTransferRecordMetadata metadata)
        => Encoding.UTF8.GetBytes(
            $"{vaultId}|{metadata.Reference}|{metadata.OwnerKind}|{metadata.PayloadSchemaVersion}|{metadata.RecordVersion}");

    /// <summary>
    /// Accepts from 1 to 268,435,456 bytes (256 MiB) holding exactly one JSON object. For example,
    /// "{}" passes, "[]" fails as not an object, and "{} {}" fails because the trailing value is
    /// rejected.
    /// </summary>
    private static void ValidatePayload(ReadOnlySpan<byte> payload)
    {
        if (payload.Length > 268435456L)
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.RecordValidationFailed",
                "A protected payload is outside supported bounds.");
        if (payload.Length == 0)
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.RecordValidationFailed",
                "A protected payload is empty.");
        try
        {
            var reader = new Utf8JsonReader(payload, isFinalBlock: true, state: default);
            using var document = JsonDocument.ParseValue(ref reader);
            if (document.RootElement.ValueKind is not JsonValueKind.Object
                || reader.Read())
                throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.RecordValidationFailed",
                "A protected payload does not match the supported JSON object structure.",
                exception);
        }
    }

    /// <summary>
    /// Creates a fresh SQLite file with the three vault tables, a metadata row marked Completed and
    /// the key wrapped by KeyProtector, all in one transaction. Any failure becomes StagingFailed,
    /// and the wrapped bytes are zeroed either way. The columns must stay in step with the SELECT
    /// statements that read vaults.
    /// </summary>
    private void CreateStagedVault(string path, string vaultId, byte[] vmk)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        DeleteFileBestEffort(path);
        var wrappedVmk = _vault.KeyProtector.Protect(vmk);
        try
        {
            using var connection = OpenVault(path, true);
            using var transaction = connection.BeginTransaction();
            using(var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
PRAGMA secure_delete=ON;
CREATE TABLE encrypted_student_payloads (
    reference TEXT PRIMARY KEY,
    owner_kind TEXT NOT NULL,
    owner_id TEXT NOT NULL,
    encryption_scheme TEXT NOT NULL,
    ciphertext BLOB NOT NULL,
    created_at_utc TEXT NOT NULL,
    nonce BLOB NOT NULL,
    authentication_tag BLOB NOT NULL,
    payload_schema_version INTEGER NOT NULL,
    record_version INTEGER NOT NULL);
CREATE TABLE student_vault_metadata (
    singleton INTEGER PRIMARY KEY CHECK(singleton=1),
    vault_id TEXT NOT NULL,
    scheme TEXT NOT NULL,
    migration_state TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL);
CREATE TABLE student_vault_key_wrappers (
    vault_id TEXT PRIMARY KEY,
    key_scheme TEXT NOT NULL,
    dpapi_wrapped_vmk BLOB NOT NULL,
    key_version INTEGER NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL);
CREATE INDEX ix_encrypted_student_payload_owner ON encrypted_student_payloads(owner_kind, owner_id);
INSERT INTO student_vault_metadata VALUES(1,$id,$scheme,'Completed',$now,$now);
INSERT INTO student_vault_key_wrappers VALUES($id,'WindowsDPAPI-CurrentUser-v1',$wrapped,1,$now,$now);
""";
                // The same $now value fills all four timestamp columns, so the metadata and
                // wrapper rows share one creation time.
                command.Parameters.AddWithValue("$id", vaultId);
                command.Parameters.AddWithValue("$scheme", "sdv2-aes256-gcm");
                command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("$wrapped", wrappedVmk);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        catch (Exception exception)
        {
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.StagingFailed",
                "The encrypted staged Vault could not be created.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrappedVmk);
        }
    }

    /// <summary>
    /// Opens a new connection per record and commits only after the inserted row decrypts back to
    /// identical bytes. A duplicate reference breaks the primary key and aborts the import.
    /// </summary>
    private static void InsertAndVerifyStagedRecord(
        string path,
        string vaultId,
        byte[] vmk,
        StudentVaultTransferRecordMetadata metadata,
        byte[] payload)
    {
        using var encrypted = EncryptVaultRecord(vmk, vaultId, metadata, payload);
        using var connection = OpenVault(path, false);
        using var transaction = connection.BeginTransaction();
        using(var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
INSERT INTO encrypted_student_payloads(
    reference, owner_kind, owner_id, encryption_scheme, ciphertext, created_at_utc,
    nonce, authentication_tag, payload_schema_version, record_version)
VALUES($reference,$kind,$owner,$scheme,$ciphertext,$created,$nonce,$tag,$schema,$version);
""";
            insert.Parameters.AddWithValue("$reference", metadata.Reference);
            insert.Parameters.AddWithValue("$kind", metadata.OwnerKind);
            insert.Parameters.AddWithValue("$owner", metadata.OwnerId);
            insert.Parameters.AddWithValue("$scheme", "sdv2-aes256-gcm");
            insert.Parameters.AddWithValue("$ciphertext", encrypted.Ciphertext);
            insert.Parameters.AddWithValue(
                "$created",
                metadata.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("$nonce", encrypted.Nonce);
            insert.Parameters.AddWithValue("$tag", encrypted.Tag);
            insert.Parameters.AddWithValue("$schema", metadata.PayloadSchemaVersion);
            insert.Parameters.AddWithValue("$version", metadata.RecordVersion);
            insert.ExecuteNonQuery();
        }
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT nonce,ciphertext,authentication_tag FROM encrypted_student_payloads WHERE reference=$reference;";
            read.Parameters.AddWithValue("$reference", metadata.Reference);
            using var reader = read.ExecuteReader();
            if (!reader.Read())
                throw new StudentVaultTransferException(
                    "StudentVaultTransfer.RekeyFailed",
                    "A re-encrypted staged record could not be read back.");
            var nonce = (byte[])reader[0];
            var ciphertext = (byte[])reader[1];
            var tag = (byte[])reader[2];
            var decrypted = DecryptVaultRecord(vmk, vaultId, metadata, nonce, ciphertext, tag);
            try
            {
                // FixedTimeEquals also returns false when the lengths differ, so a truncated round
                // trip is rejected as well.
                if (!CryptographicOperations.FixedTimeEquals(payload, decrypted))
                    throw new StudentVaultTransferException(
                        "StudentVaultTransfer.RekeyFailed",
                        "A re-encrypted staged record did not round-trip correctly.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(nonce);
                CryptographicOperations.ZeroMemory(ciphertext);
                CryptographicOperations.ZeroMemory(tag);
                CryptographicOperations.ZeroMemory(decrypted);
            }
        }
        transaction.Commit();
    }

    /// <summary>
    /// Walks the rows and the manifest descriptors side by side, both in reference order. Extra
    /// rows, missing rows, a field difference or an undecryptable row all fail. Import runs it on
    /// the staging file and again on the live file after the swap.
    /// </summary>
    private static void VerifyStagedVault(
        string path,
        string vaultId,
        byte[] vmk,
        StudentVaultTransferManifest manifest)
    {
        using var connection = OpenVault(path, false);
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT reference, owner_kind, owner_id, nonce, ciphertext, authentication_tag,
       payload_schema_version, record_version, created_at_utc
FROM encrypted_student_payloads ORDER BY reference;
""";
        using var reader = command.ExecuteReader();
        var count = 0;
        var descriptors = manifest.RecordDescriptors.OrderBy(x => x.Reference, StringComparer.Ordinal).ToList();
        while (reader.Read())
        {
            if (count >= descriptors.Count)
                throw new StudentVaultTransferException(
                    "StudentVaultTransfer.StagedVerificationFailed",
                    "The staged Vault contains unexpected records.");
            var actual = ReadRecordMetadata(reader);
            if (!RecordIdentityEquals(actual, descriptors[count]))
                throw new StudentVaultTransferException(
                    "StudentVaultTransfer.StagedVerificationFailed",
                    "A staged Vault record identity or version changed.");
            var nonce = (byte[])reader[3];
            var ciphertext = (byte[])reader[4];
            var tag = (byte[])reader[5];
            var payload = DecryptVaultRecord(vmk, vaultId, actual, nonce, ciphertext, tag);
            ValidatePayload(payload);
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(ciphertext);
            CryptographicOperations.ZeroMemory(tag);
            CryptographicOperations.ZeroMemory(payload);
            count++;
        }
        if (count != descriptors.Count)
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.StagedVerificationFailed",
                "The staged Vault record count does not match the package.");
    }

    /// <summary>
    /// Any failure reads as an empty, unidentified Vault. The policy below then treats an
    /// unreadable destination as a non-empty Vault that needs confirmation; an absent file is
    /// empty and keeps the fingerprint of no records.
    /// </summary>
    private DestinationState ReadDestinationState()
    {
        lock (_vault.SyncRoot)
        {
            try
            {
                using var connection = OpenVault(_vault.DatabasePath, false);
                using var transaction = connection.BeginTransaction();
                var snapshot = ReadSnapshotMetadata(connection, transaction);
                var fingerprint = DescriptorFingerprint(snapshot.Records);
                var display = snapshot.Records.Count == 0
                    ? "Empty local Vault"
                    : $"Local Vault {ShortId(snapshot.VaultId)} with {snapshot.Records.Count} encrypted records";
                return new(snapshot.VaultId, snapshot.Records.Count, fingerprint, display);
            }
            catch
            {
                // A file that exists but cannot be read gets an empty fingerprint, so a record
                // count of 0 alone does not pass the policy's empty-destination check.
                return new("", 0, File.Exists(_vault.DatabasePath) ? "" : DescriptorFingerprint([]), "Local Vault unavailable");
            }
        }
    }

    /// <summary>
    /// Four outcomes in order: an empty destination needs no confirmation, a different vault id
    /// gives TargetNotEmpty, the same id with a different descriptor fingerprint gives
    /// DivergentVault, and a full match gives an empty code that still needs confirmation. A single
    /// bumped record version is enough to make the destination divergent.
    /// </summary>
    private DestinationPolicy EvaluateDestinationPolicy(
        StudentVaultTransferManifest manifest,
        DestinationState destination)
    {
        if (destination.RecordCount == 0 && destination.DescriptorFingerprint.Length > 0)
            return new(
                "",
                "Import into the empty local Vault.",
                "The destination Vault is empty.",
                false);
        if (!string.Equals(destination.VaultId, manifest.LogicalVaultId, StringComparison.Ordinal))
            return new(
                "StudentVaultTransfer.TargetNotEmpty",
                "Export the current Vault first, then explicitly confirm replacement.",
                "A different non-empty local Vault is active. v1 does not merge Vaults.",
                true);
        var fingerprint = DescriptorFingerprint(manifest.RecordDescriptors);
        if (!string.Equals(destination.DescriptorFingerprint, fingerprint, StringComparison.Ordinal))
            return new(
                "StudentVaultTransfer.DivergentVault",
                "Back up the current Vault, then explicitly confirm divergent replacement.",
                "The local Vault has divergent versions or records. Silent overwrite is blocked.",
                true);
        return new(
            "",
            "Confirm restoration of the same logical Vault.",
            "The package matches the current logical Vault and record versions.",
            true);
    }

    /// <summary>
    /// Replacement and divergent restores each need their own confirmation flag plus the
    /// backup-completed flag. A same-vault restore needs only ConfirmReplaceExistingVault, and an
    /// empty-destination policy passes with no flags.
    /// </summary>
    private static void EnforceDestinationConfirmation(
        DestinationPolicy policy,
        StudentVaultImportRequest request)
    {
        if (policy.Code == "StudentVaultTransfer.TargetNotEmpty"
            && (!request.ConfirmReplaceExistingVault || !request.CurrentVaultBackupCompleted))
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.BackupRequired",
                "Back up the current Vault and explicitly confirm replacement. Automatic merge is not available.");
        if (policy.Code == "StudentVaultTransfer.DivergentVault"
            && (!request.ConfirmDivergentRestore || !request.CurrentVaultBackupCompleted))
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.BackupRequired",
                "Back up the current Vault and explicitly confirm the divergent restore.");
        if (policy.RequiresConfirmation && policy.Code.Length == 0 && !request.ConfirmReplaceExistingVault)
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.DivergentVault",
                "Confirm restoration over the current same-ID Vault.");
    }

    /// <summary>
    /// A stored binding must match the package id exactly. With no stored binding, import is
    /// allowed only when the teaching database holds no vault references.
    /// </summary>
    private BindingEvaluation EvaluateBinding(string packageVaultId)
    {
        var binding = ReadBinding();
        if (!string.IsNullOrEmpty(binding.ExpectedVaultId))
        {
            if (!string.Equals(binding.ExpectedVaultId, packageVaultId, StringComparison.Ordinal))
                return new(
                    false,
                    "StudentVaultTransfer.BindingMismatch",
                    "Teaching database expects a different Student Vault.",
                    "The selected package does not match this teaching database.");
            return new(true, "", "Teaching database binding matches.", "");
        }
        if (binding.ProtectedReferenceCount > 0)
            return new(
                false,
                "StudentVaultTransfer.BindingMissing",
                "Teaching database binding is missing while protected references exist.",
                "Binding cannot be proven; import is blocked.");
        return new(true, "", "Teaching database is safely unbound and has no protected references.", "");
    }

    /// <summary>
    /// After the binding check, every reference stored in the teaching database must also be in the
    /// package. For example, references {r1, r2} against a package holding only {r1} give
    /// BindingMismatch.
    /// </summary>
    private BindingEvaluation EvaluatePackageBinding(StudentVaultTransferManifest manifest)
    {
        var evaluation = EvaluateBinding(manifest.LogicalVaultId);
        if (!evaluation.Allowed)
            return evaluation;

        var packageReferences = manifest.RecordDescriptors
            .Select(static record => record.Reference)
            .ToHashSet(StringComparer.Ordinal);
        // Take(1).Any() stops at the first reference missing from the package; the reference list
        // itself has already been loaded in full.
        var missingReference = ReadTeachingVaultReferences()
            .Where(reference => !packageReferences.Contains(reference))
            .Take(1)
            .Any();
        if (!missingReference)
            return evaluation;

        return new BindingEvaluation(
            false,
            "StudentVaultTransfer.BindingMismatch",
            "The selected backup is older than, or does not match, this teaching database.",
            "Choose a Student Vault backup that contains every protected record referenced by this teaching database.");
    }

    /// <summary>
    /// Returns an empty list when the references table does not exist yet, matching the zero count
    /// from CountTeachingReferences.
    /// </summary>
    private IReadOnlyList<string> ReadTeachingVaultReferences()
    {
        using var connection = _teachingDatabase.OpenConnection();
        if (!TableExists(connection, null, "student_vault_references"))
            return Array.Empty<string>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT vault_reference FROM student_vault_references;";
        using var reader = command.ExecuteReader();
        var references = new List<string>();
        while (reader.Read())
            references.Add(reader.GetString(0));
        return references;
    }
    /// <summary>
    /// Can run again without harm: it creates the singleton table if it is missing and inserts the
    /// row with a NULL binding and schema version 2 only when no row exists, so an existing binding
    /// is kept.
    /// </summary>
    private void EnsureBindingSchema()
    {
        using var connection = _teachingDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS student_vault_binding (
    singleton INTEGER PRIMARY KEY CHECK(singleton=1),
    expected_student_vault_id TEXT NULL,
    binding_schema_version INTEGER NOT NULL,
    updated_at_utc TEXT NOT NULL);
INSERT OR IGNORE INTO student_vault_binding(
    singleton, expected_student_vault_id, binding_schema_version, updated_at_utc)
VALUES(1,NULL,2,$now);
""";
        command.Parameters.AddWithValue(
            "$now",
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds an unbound teaching database to the given id before comparing; a database bound to
    /// another id throws BindingMismatch.
    /// </summary>
    private TeachingBinding EnsureSourceBinding(string vaultId)
    {
        var binding = ReadBinding();
        if (string.IsNullOrEmpty(binding.ExpectedVaultId))
        {
            UpdateBinding(vaultId);
            binding = ReadBinding();
        }
        if (!string.Equals(binding.ExpectedVaultId, vaultId, StringComparison.Ordinal))
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.BindingMismatch",
                "The teaching database is bound to a different Student Vault.");
        return binding;
    }

    /// <summary>
    /// A missing row reads as unbound with zero references, and a NULL id reads as the empty string
    /// through COALESCE.
    /// </summary>
    private TeachingBinding ReadBinding()
    {
        using var connection = _teachingDatabase.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT COALESCE(expected_student_vault_id,'') FROM student_vault_binding WHERE singleton=1;";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return new("", 0);
        return new(reader.GetString(0), CountTeachingReferences(connection));
    }

    /// <summary>
    /// An empty id is stored as NULL, which every reader treats as unbound; RestoreRollback relies
    /// on this to return a previously unbound database to that state.
    /// </summary>
    private void UpdateBinding(string vaultId)
    {
        using var connection = _teachingDatabase.OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE student_vault_binding SET expected_student_vault_id=$id,updated_at_utc=$now WHERE singleton=1;
""";
        command.Parameters.AddWithValue("$id", string.IsNullOrEmpty(vaultId) ? DBNull.Value : vaultId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    private static int CountTeachingReferences(SqliteConnection connection)
    {
        if (!TableExists(connection, null, "student_vault_references"))
            return 0;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM student_vault_references;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks sqlite_master for a table with exactly this name; the optional transaction lets the
    /// check take part in one the caller already has open.
    /// </summary>
    private static bool TableExists(SqliteConnection connection, SqliteTransaction? transaction, string tableName)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name);";
        command.Parameters.AddWithValue("$name", tableName);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Swaps the rollback file back over the live vault, moving the failed file aside under a name
    /// that carries the operation id. It then restores the old binding and reinitializes the vault
    /// before marking the journal Completed, and deletes the failed file only after that journal
    /// write.
    /// </summary>
    private void RestoreRollback(ActivationJournal journal)
    {
        if (!File.Exists(_rollbackPath))
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.RollbackFailed",
                "The preserved rollback Vault is unavailable.");
        var failed = _vault.DatabasePath + ".failed-" + journal.OperationId;
        if (File.Exists(_vault.DatabasePath))
            File.Replace(_rollbackPath, _vault.DatabasePath, failed, true);
        else
            File.Move(_rollbackPath, _vault.DatabasePath);
        UpdateBinding(journal.OldBindingId);
        _vault.ReinitializeForTeachingDatabase(_teachingDatabase);
        journal.Stage = ActivationStage.Completed;
        journal.SafeFailureCode = "StudentVaultTransfer.ActivationFailed";
        journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
        WriteJournal(journal);
        DeleteFileBestEffort(failed);
    }

    /// <summary>
    /// Every stage change stamps UpdatedAtUtc and writes the journal to disk at once, before the
    /// caller's next step.
    /// </summary>
    private void Advance(ActivationJournal journal, ActivationStage stage)
    {
        journal.Stage = stage;
        journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
        WriteJournal(journal);
    }

    /// <summary>
    /// An unreadable or unparsable journal becomes RecoveryRequired with an empty operation id, so
    /// recovery cannot restore from it and blocks instead.
    /// </summary>
    private ActivationJournal? ReadJournal()
    {
        try
        {
            return File.Exists(_journalPath)
                ? JsonSerializer.Deserialize<ActivationJournal>(File.ReadAllText(_journalPath))
                : null;
        }
        catch
        {
            return new ActivationJournal
            {
                Stage = ActivationStage.RecoveryRequired,
                SafeFailureCode = "StudentVaultTransfer.RecoveryRequired"
            };
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and moves it over the journal, so the journal is
    /// replaced by a complete file rather than written in place.
    /// </summary>
    private void WriteJournal(ActivationJournal journal)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_journalPath)!);
        var temporaryPath = _journalPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(journal));
            MoveWithTransientRetry(temporaryPath, _journalPath);
        }
        finally
        {
            DeleteFileBestEffort(temporaryPath);
        }
    }

    /// <summary>
    /// Up to five attempts: after each IOException it waits 15, 30, 45 and then 60 ms. A fifth
    /// IOException, or any other exception, propagates.
    /// </summary>
    private static void MoveWithTransientRetry(string source, string destination)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                File.Move(source, destination, true);
                return;
            }
            catch (IOException) when (attempt < 4)
            {
                Thread.Sleep(15 * (attempt + 1));
                attempt++;
            }
        }
    }

    /// <summary>
    /// Compares only the vault id, the count and the descriptor fingerprint; the binding id, type
    /// counts and export time are ignored.
    /// </summary>
    private static bool ManifestIdentityEquals(
        StudentVaultTransferManifest left,
        StudentVaultTransferManifest right)
        => string.Equals(left.LogicalVaultId, right.LogicalVaultId, StringComparison.Ordinal)
            && left.RecordCount == right.RecordCount
            && string.Equals(
                DescriptorFingerprint(left.RecordDescriptors),
                DescriptorFingerprint(right.RecordDescriptors),
                StringComparison.Ordinal);

    /// <summary>
    /// Created times are compared as UTC instants, so the same moment written with different
    /// offsets matches.
    /// </summary>
    private static bool RecordIdentityEquals(
        StudentVaultTransferRecordMetadata left,
        StudentVaultTransferRecordMetadata right)
        => string.Equals(left.Reference, right.Reference, StringComparison.Ordinal)
            && string.Equals(left.OwnerKind, right.OwnerKind, StringComparison.Ordinal)
            && string.Equals(left.OwnerId, right.OwnerId, StringComparison.Ordinal)
            && left.PayloadSchemaVersion == right.PayloadSchemaVersion
            && left.RecordVersion == right.RecordVersion
            && left.CreatedAtUtc.ToUniversalTime() == right.CreatedAtUtc.ToUniversalTime();

    /// <summary>
    /// Sorts records by ordinal reference before hashing one line each, so the input order does not
    /// matter. An empty set hashes no input, and ReadDestinationState uses that value for a missing
    /// file. The timestamp is written with its offset.
    /// </summary>
    private static string DescriptorFingerprint(
        IEnumerable<StudentVaultTransferRecordMetadata> records)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var record in records.OrderBy(x => x.Reference, StringComparer.Ordinal))
            hash.AppendData(Encoding.UTF8.GetBytes(
                $"{record.Reference}|{record.OwnerKind}|{record.OwnerId}|{record.PayloadSchemaVersion}|{record.RecordVersion}|{record.CreatedAtUtc:O}\n"));
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// A missing file gives an empty string; otherwise the result is the lower-case SHA-256 hex of
    /// the whole file.
    /// </summary>
    private static string FingerprintFile(string path)
    {
        if (!File.Exists(path)) return "";
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    }

    /// <summary>
    /// Round-trip parsing keeps the stored offset; unparsable text becomes RecordValidationFailed
    /// instead of a FormatException.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value)
        => DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed)
            ? parsed
            : throw new StudentVaultTransferException(
                "StudentVaultTransfer.RecordValidationFailed",
                "A Vault record timestamp is invalid.");
    /// <summary>
    /// An empty id shows as "Unavailable" instead of a hash.
    /// </summary>
    private static string ShortId(string value)
        => string.IsNullOrEmpty(value)
            ? "Unavailable"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))[..4])
                .ToLowerInvariant();

    private static string GetApplicationVersion()
        => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

    /// <summary>
    /// Pooling is off, so disposing a connection releases the file before it is replaced or
    /// deleted. Without create, a missing file fails to open instead of being created.
    /// </summary>
    private static SqliteConnection OpenVault(string path, bool create)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 5
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            using var pragma = connection.CreateCommand();
            pragma.CommandText = "PRAGMA secure_delete=ON; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only the exact text "Completed" lets a transfer go ahead.
    /// </summary>
    private static void EnsureMigrationComplete(string migrationState)
    {
        if (!string.Equals(migrationState, "Completed", StringComparison.Ordinal))
            throw new StudentVaultTransferException(
                "StudentVaultTransfer.ActiveMigration",
                "Complete or repair the local Vault migration before transfer.");
    }

    /// <summary>
    /// A null or empty path does nothing, and deletion errors are swallowed.
    /// </summary>
    private static void DeleteFileBestEffort(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* A stale staging/package file is not authoritative data. */ }
    }

    /// <summary>
    /// Deletes the rollback copy only when the journal is Completed and the file's last-write time
    /// is more than seven days old; any error is ignored. For example, a file last written 8 days
    /// ago is removed at startup, while one written 6 days ago stays.
    /// </summary>
    private void CleanupExpiredRollback()
    {
        try
        {
            var journal = ReadJournal();
            if (journal?.Stage == ActivationStage.Completed
                && File.Exists(_rollbackPath)
                && DateTime.UtcNow - File.GetLastWriteTimeUtc(_rollbackPath) > TimeSpan.FromDays(7))
                File.Delete(_rollbackPath);
        }
        catch { }
    }

    /// <summary>
    /// Feeds the last-result text and time shown by GetStatus.
    /// </summary>
    private void RecordResult(string result)
    {
        _lastResult = result;
        _lastOperationUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Records are in ordinal reference order as read by ReadSnapshotMetadata, and the manifest
    /// builders depend on that.
    /// </summary>
    private sealed record VaultSnapshot(
        string VaultId,
        string MigrationState,
        List<StudentVaultTransferRecordMetadata> Records);
    /// <summary>
    /// An empty DescriptorFingerprint marks a destination that exists but could not be read.
    /// </summary>
    private sealed record DestinationState(
        string VaultId,
        int RecordCount,
        string DescriptorFingerprint,
        string Display);
    private sealed record DestinationPolicy(
        string Code,
        string Action,
        string Message,
        bool RequiresConfirmation);
    /// <summary>
    /// ProtectedReferenceCount counts the rows in student_vault_references, or is 0 when that table
    /// is missing.
    /// </summary>
    private sealed record TeachingBinding(string ExpectedVaultId, int ProtectedReferenceCount);
    /// <summary>
    /// Status is the short label shown in previews and summaries; Message is the longer explanation
    /// returned on failure.
    /// </summary>
    private sealed record BindingEvaluation(
        bool Allowed,
        string Code,
        string Status,
        string Message);
    /// <summary>
    /// Dispose zeroes all three arrays. InsertAndVerifyStagedRecord disposes it when the method
    /// ends, after its transaction commits.
    /// </summary>
    private sealed class EncryptedVaultRecord(byte[] nonce, byte[] ciphertext, byte[] tag)
        : IDisposable
    {
        public byte[] Nonce { get; } = nonce;
        public byte[] Ciphertext { get; } = ciphertext;
        public byte[] Tag { get; } = tag;
        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(Nonce);
            CryptographicOperations.ZeroMemory(Ciphertext);
            CryptographicOperations.ZeroMemory(Tag);
        }
    }
    /// <summary>
    /// Saved with default JsonSerializer settings, so renaming a property makes existing journals
    /// load that field with its default value.
    /// </summary>
    private sealed class ActivationJournal
    {
        public string OperationId { get; set; } = "";
        public ActivationStage Stage { get; set; }
        public string OldVaultFingerprint { get; set; } = "";
        public string StagedVaultFingerprint { get; set; } = "";
        public string RollbackVaultFingerprint { get; set; } = "";
        public string ExpectedVaultId { get; set; } = "";
        public string OldBindingId { get; set; } = "";
        public DateTimeOffset StartedAtUtc { get; set; }
        public DateTimeOffset UpdatedAtUtc { get; set; }
        public string SafeFailureCode { get; set; } = "";
    }
    /// <summary>
    /// Recovery compares stages with less-than, and the default JSON settings store them as
    /// numbers, so inserting or reordering members changes the meaning of saved journals.
    /// </summary>
    private enum ActivationStage
    {
        None,
        PackageValidated,
        StagingCreated,
        RecordsImported,
        StagingVerified,
        RollbackPrepared,
        VaultActivated,
        KeyWrapperActivated,
        TeachingBindingUpdated,
        ReopenVerified,
        Completed,
        RollbackRequired,
        RecoveryRequired,
    }
}
