/*
 * Wraps storage work so that its failures reach callers as one exception type, carrying the
 * operation name, a failure kind and a message for the user. Execute runs an action and converts
 * three kinds of error into StorageOperationException with the original kept as the inner
 * exception: SQLite errors through Translate, access-denied errors, and I/O errors. Other
 * exceptions pass through unchanged. The generic overload reuses the void one by capturing the
 * result in a closure.
 */
namespace NorraVio.WinUI.Services.Startup;

public sealed class StorageOperationException : Exception
{
    /// <summary>
    /// safeMessage becomes Exception.Message. The SQLite codes are set only when Translate supplies
    /// them.
    /// </summary>
    public StorageOperationException(
        string operation,
        StorageFailureKind kind,
        string safeMessage,
        int? sqliteErrorCode = null,
        int? sqliteExtendedErrorCode = null,
        Exception? inner = null)
        : base(safeMessage, inner)
    {
        Operation = operation;
        Kind = kind;
        SqliteErrorCode = sqliteErrorCode;
        SqliteExtendedErrorCode = sqliteExtendedErrorCode;
    }

    public string Operation { get; }
    public StorageFailureKind Kind { get; }
    public int? SqliteErrorCode { get; }
    public int? SqliteExtendedErrorCode { get; }
}

public static class StorageFailureBoundary
{
    public static void Execute(string operation, Action action)
    {
        try
        {
            action();
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            throw Translate(operation, ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denial maps to PermissionDenied and reuses the read-only wording.
            throw new StorageOperationException(operation, StorageFailureKind.PermissionDenied, "NorraVio cannot write to the current storage location. Your unsaved changes are still open.", inner: ex);
        }
        catch (IOException ex)
        {
            // Any IOException not caught above, including derived types, maps to IoFailure.
            throw new StorageOperationException(operation, StorageFailureKind.IoFailure, "NorraVio could not write to the storage device. Your previous saved version is unchanged.", inner: ex);
        }
    }

    public static T Execute<T>(string operation, Func<T> action)
    {
        // result is read only after action returns. If action throws, the exception propagates and
        // the default is never returned.
        T result = default!;
        Execute(operation, () => { result = action(); });
        return result;
    }

    public static StorageOperationException Translate(string operation, Microsoft.Data.Sqlite.SqliteException ex)
    {
        // The kind comes from the primary code only. The extended code is stored on the exception
        // but does not change the kind, and unlisted codes give Unknown.
        var kind = ex.SqliteErrorCode switch
        {
            13 => StorageFailureKind.StorageFull,
            8 => StorageFailureKind.ReadOnly,
            5 or 6 => StorageFailureKind.BusyOrLocked,
            10 => StorageFailureKind.IoFailure,
            14 => StorageFailureKind.Unavailable,
            11 => StorageFailureKind.Corrupt,
            26 => StorageFailureKind.InvalidDatabase,
            _ => StorageFailureKind.Unknown
        };

        // Unknown, IoFailure and Unavailable share the default message. PermissionDenied never
        // comes out of the code mapping above but shares the read-only text here.
        var message = kind switch
        {
            StorageFailureKind.StorageFull => "NorraVio could not save your changes because the storage location is full. Your previous saved version is unchanged. Free some space and try again.",
            StorageFailureKind.ReadOnly or StorageFailureKind.PermissionDenied => "NorraVio cannot write to the current storage location. Your unsaved changes are still open.",
            StorageFailureKind.BusyOrLocked => "The teaching database is temporarily busy. Your unsaved changes are still open. Try again.",
            StorageFailureKind.Corrupt or StorageFailureKind.InvalidDatabase => "The database cannot be written safely and needs recovery.",
            _ => "NorraVio could not write to the storage device. Your previous saved version is unchanged."
        };

        return new StorageOperationException(operation, kind, message, ex.SqliteErrorCode, ex.SqliteExtendedErrorCode, ex);
    }
}
