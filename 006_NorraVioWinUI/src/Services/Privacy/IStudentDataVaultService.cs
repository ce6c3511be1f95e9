/*
 * Immutable records describing a student data vault: its overall status, metadata for each stored
 * record, and the issues found by a consistency check.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Services.Privacy;

public sealed record StudentDataVaultStatus(
    bool Available,
    string EncryptionScheme,
    int StoredPayloadCount,
    string BackupScope);

/// <summary>
/// Both version numbers default to 1 when a caller omits them.
/// </summary>
public sealed record StudentDataVaultRecordMetadata(
    string Reference,
    string OwnerKind,
    string OwnerId,
    string EncryptionScheme,
    DateTime CreatedAtUtc,
    int PayloadSchemaVersion = 1,
    int RecordVersion = 1);

public sealed record StudentDataVaultConsistencyIssue(
    StudentDataVaultConsistencyIssueKind Kind,
    string OwnerKind,
    string OwnerId,
    string Reference,
    string Message);

public sealed record StudentDataVaultConsistencyReport(
    StudentDataVaultDiagnosticMode Mode,
    DateTime CheckedAtUtc,
    IReadOnlyList<StudentDataVaultConsistencyIssue> Issues)
{
    /// <summary>
    /// Recomputed from the issue list on each read, so a report with an empty list counts as
    /// consistent.
    /// </summary>
    public bool IsConsistent => Issues.Count == 0;
}
