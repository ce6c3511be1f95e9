/*
 * Defines result records for vault startup binding, transfer status and activation recovery, plus
 * concrete implementations of the transfer's output-stream and fault-injection seams and an
 * exception that carries a code. The stream factory opens files for exclusive, sequential writing.
 * Both fault injectors return without doing anything.
 */
using System;
using System.IO;

namespace NorraVio.WinUI.Services.Privacy;

public sealed record StudentVaultStartupBindingResult(bool Success, bool BoundNow, string Message);

public sealed record StudentVaultTransferStatus(
    bool LocalVaultAvailable,
    string Encryption,
    string KeyProtection,
    string LogicalVaultShortId,
    string TeachingBinding,
    string Consistency,
    string PortableBackup,
    string LastResult,
    DateTimeOffset? LastOperationUtc,
    string ActivationJournalState,
    bool StagingPresent,
    bool RollbackPresent);

public sealed record StudentVaultActivationRecoveryResult(
    bool Success,
    string Code,
    string Message,
    bool RollbackPerformed);

public sealed class FileStudentVaultTransferOutputStreamFactory : IStudentVaultTransferOutputStreamFactory
{
    /// <summary>
    /// FileMode.CreateNew throws an IOException if the path already exists, so an existing file is
    /// never overwritten. FileShare.None blocks other opens while the stream is held, and the
    /// caller must dispose the returned stream.
    /// </summary>
    public Stream CreateNew(string path) => new FileStream(
        path,
        FileMode.CreateNew,
        FileAccess.Write,
        FileShare.None,
        bufferSize: 128 * 1024,
        FileOptions.SequentialScan);
}

public sealed class NoOpStudentVaultTransferFaultInjector : IStudentVaultTransferFaultInjector
{
    public void ThrowIfRequested(string activationBoundary)
    {
    }
}

public sealed class VerificationProcessTerminationFaultInjector : IStudentVaultTransferFaultInjector
{
    private const string Flag = "SOLDEREN_VERIFY_TERMINATE_AT";

    public void ThrowIfRequested(string activationBoundary)
    {
    }
}

internal sealed class StudentVaultTransferException : Exception
{
    /// <summary>
    /// The code is stored apart from the message so callers can branch on it. The message becomes
    /// Exception.Message and inner becomes InnerException.
    /// </summary>
    public StudentVaultTransferException(string code, string safeMessage, Exception? inner = null)
        : base(safeMessage, inner)
    {
        Code = code;
    }

    public string Code { get; }
}
