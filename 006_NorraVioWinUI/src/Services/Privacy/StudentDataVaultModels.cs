/*
 * Enums for vault diagnostics: whether a check runs at startup or manually, and the kinds of
 * consistency issue it can report.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Privacy;

public enum StudentDataVaultDiagnosticMode
{
    Startup = 0,
    Manual
}

public enum StudentDataVaultConsistencyIssueKind
{
    TeachingReferenceMissingVaultPayload = 0,
    OrphanVaultPayload,
    MultipleActiveVersions,
    IncompleteMigrationJournal,
    PayloadDecryptionFailed,
    LegacyPlaintextAfterMigration
}
