/*
 * Two mutable data holders with no behavior: one describes a student vault transfer (identity,
 * schema versions, counts and per-record metadata), the other holds closing counts and a SHA-256
 * text for the payload.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Services.Privacy;

internal sealed class StudentVaultTransferManifest
{
    public string LogicalVaultId { get; set; } = "";

    /// <summary>
    /// Both schema versions start at 1 rather than 0 when they are not set.
    /// </summary>
    public int VaultSchemaVersion { get; set; } = 1;

    public int TransferSchemaVersion { get; set; } = 1;

    public string TeachingDatabaseBindingId { get; set; } = "";

    public int RecordCount { get; set; }

    public DateTimeOffset ExportedAtUtc { get; set; }

    /// <summary>
    /// Keys compare ordinally, so payload type names that differ only in case are counted
    /// separately.
    /// </summary>
    public Dictionary<string, int> PayloadTypeCounts { get; set; } = new(StringComparer.Ordinal);

    public List<StudentVaultTransferRecordMetadata> RecordDescriptors { get; set; } = [];

    public string SourceApplicationVersion { get; set; } = "";
}

internal sealed class StudentVaultTransferTrailer
{
    public string Marker { get; set; } = "";

    public int RecordCount { get; set; }

    public int DataChunkCount { get; set; }

    public string PayloadSha256 { get; set; } = "";
}
