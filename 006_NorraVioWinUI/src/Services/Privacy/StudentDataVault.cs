/*
 * Stores student payloads in a local SQLite file, encrypting each row with AES-256-GCM under a
 * 32-byte vault master key that is kept only in wrapped form by the injected protector.
 * Construction runs initialization: schema, key creation, migration of rows in the older format,
 * and an unwrap check. It then records an availability state, and public operations consult that
 * state through EnsureAvailable before touching the file. The teaching-database constructors and
 * ReinitializeForTeachingDatabase first read the vault id that the teaching database expects, and
 * mark the vault unavailable when it is absent or different. Every connection to the vault file is
 * opened under _gate. Each record's associated data ties its ciphertext to the vault id,
 * reference, owner kind, schema and record version.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>SQLite-backed encrypted student data vault using a DPAPI key-wrapping hierarchy.</summary>
public sealed class StudentDataVault : IStudentDataVault, IStudentVaultAvailability
{
    /// <summary>
    /// Written to every new or migrated row and to the metadata table; Read treats a row with any
    /// other scheme value as a legacy record.
    /// </summary>
    public const string EnvelopeScheme = "sdv2-aes256-gcm";
    /// <summary>
    /// Wraps and unwraps the vault master key, and also unprotects legacy rows directly.
    /// </summary>
    private readonly IStudentDataProtector _protector;
    private readonly string _databasePath;
    /// <summary>
    /// Optional hook that Store calls after the insert and before commit, so a failure at that
    /// point leaves the uncommitted transaction to be rolled back on disposal.
    /// </summary>
    private readonly IStudentVaultPersistenceFaultInjector? _faults;
    public StudentDataVault(IStudentDataProtector protector) : this(protector,GetDefaultDatabasePath(),(IStudentVaultPersistenceFaultInjector?)null) { }
    /// <summary>
    /// Monitor lock shared by every method that opens the vault file; C# lock is reentrant, so
    /// nested acquisitions on one thread (ReinitializeForTeachingDatabase into Initialize) do not
    /// deadlock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts as Unavailable so a constructor that returns early still leaves EnsureAvailable
    /// throwing.
    /// </summary>
    private StudentVaultAvailability _availability = new(
        StudentVaultAvailabilityState.Unavailable,"Student Vault initialization has not completed.");

    /// <summary>
    /// A blank path throws and any other path is made absolute; expectedVault false means a missing
    /// file is created as a first run instead of being reported missing.
    /// </summary>
    public StudentDataVault(IStudentDataProtector protector,string databasePath,IStudentVaultPersistenceFaultInjector? faults=null)
    {
        _protector=protector??throw new ArgumentNullException(nameof(protector));
        _faults=faults;
        _databasePath=Path.GetFullPath(!string.IsNullOrWhiteSpace(databasePath)
            ?databasePath:throw new ArgumentException("Vault database path is required.",nameof(databasePath)));
        InitializeSafely(expectedVault:false);
    }

    public StudentDataVault(
        IStudentDataProtector protector,
        NorraVio.Persistence.Repositories.IDatabaseConnectionFactory teachingDatabase)
        : this(protector,GetDefaultDatabasePath(),teachingDatabase) { }

    /// <summary>
    /// Binding rules from TryGetExpectedVaultId: null leaves the vault Unavailable without touching
    /// its file; an empty id initializes as if no vault were expected; a non-empty id requires the
    /// file to exist and its stored vault id to match ordinally.
    /// </summary>
    internal StudentDataVault(
        IStudentDataProtector protector,
        string databasePath,
        NorraVio.Persistence.Repositories.IDatabaseConnectionFactory teachingDatabase)
    {
        _protector=protector??throw new ArgumentNullException(nameof(protector));
        _faults=null;
        _databasePath=Path.GetFullPath(databasePath);
        var expected=TryGetExpectedVaultId(teachingDatabase);
        if (expected is null)
        {
            _availability=new StudentVaultAvailability(StudentVaultAvailabilityState.Unavailable,
                "Teaching-data recovery is required before the Student Vault can be opened.");
            return;
        }
        InitializeSafely(expectedVault:expected.Length>0);
        if (_availability.IsAvailable && expected.Length>0 &&
            !string.Equals(ReadVaultId(),expected,StringComparison.Ordinal))
        {
            _availability=new StudentVaultAvailability(StudentVaultAvailabilityState.Unavailable,
                "The available Student Vault does not match the teaching database binding.");
        }
    }

    /// <summary>
    /// These internal members expose the path, protector and lock, so other code holding SyncRoot
    /// is serialized with this class's operations.
    /// </summary>
    internal string DatabasePath => _databasePath;
    internal IStudentDataProtector KeyProtector => _protector;
    internal object SyncRoot => _gate;
    public StudentVaultAvailability Availability => _availability;
    public static string GetDefaultDatabasePath() => ApplicationDataPaths.DefaultStudentVaultPath;

    /// <summary>
    /// Applies the same binding rules as the teaching-database constructor, but under _gate,
    /// replacing the current availability state.
    /// </summary>
    internal void ReinitializeForTeachingDatabase(
        NorraVio.Persistence.Repositories.IDatabaseConnectionFactory teachingDatabase)
    {
        ArgumentNullException.ThrowIfNull(teachingDatabase);
        lock (_gate)
        {
            var expected=TryGetExpectedVaultId(teachingDatabase);
            if (expected is null)
            {
                _availability=new StudentVaultAvailability(
                    StudentVaultAvailabilityState.Unavailable,
                    "Teaching-data recovery is required before the Student Vault can be opened.");
                return;
            }
            InitializeSafely(expected.Length>0);
            if (_availability.IsAvailable && expected.Length>0 &&
                !string.Equals(ReadVaultId(),expected,StringComparison.Ordinal))
            {
                _availability=new StudentVaultAvailability(
                    StudentVaultAvailabilityState.Unavailable,
                    "The available Student Vault does not match the teaching database binding.");
            }
        }
    }

    /// <summary>
    /// Returns a new reference of the form "sdv2-" plus 32 hex digits. Owner kind and id are
    /// trimmed, and only the owner kind enters the associated data.
    /// </summary>
    public string Store(string ownerKind, string ownerId, ReadOnlySpan<byte> plaintext)
    {
        EnsureAvailable();
        if (string.IsNullOrWhiteSpace(ownerKind)||string.IsNullOrWhiteSpace(ownerId))
            throw new ArgumentException("Vault owner kind and id are required.");
        var reference="sdv2-"+Guid.NewGuid().ToString("N");
        // A span cannot be captured by the lambda, so the plaintext is copied; the finally block
        // zeroes the copy whether or not the store succeeds.
        var plaintextCopy=plaintext.ToArray();
        try
        {
            return StorageFailureBoundary.Execute(
                "StudentVault.Store",
                () =>
                {
                    lock (_gate)
                    {
                        using var c = Open();using var tx = c.BeginTransaction();
                        var vmk=GetVmk(c);
                        // New records always use payload schema version 1 and record version 1;
                        // Read later rebuilds the associated data from the stored columns.
                        var e=Encrypt(vmk,GetVaultId(c),reference,ownerKind.Trim(),1,1,plaintextCopy);
                        try
                        {
                            Insert(c,tx,reference,ownerKind.Trim(),ownerId.Trim(),e,1,1);
                            _faults?.ThrowIfRequested("Store.BeforeCommit");
                            tx.Commit();
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(vmk);
                            e.Clear();
                        }
                    }
                    return reference;
                });
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintextCopy);
        }
    }
    /// <summary>
    /// Returns null for a blank or unknown reference. For envelope rows, any change to the stored
    /// owner kind, versions, nonce, ciphertext or tag, or use under another vault id, makes
    /// AesGcm.Decrypt throw CryptographicException.
    /// </summary>
    public byte[]? Read(string reference)
    {
        EnsureAvailable();
        if(string.IsNullOrWhiteSpace(reference))return null;
        lock(_gate){using var c=Open();using var cmd=c.CreateCommand();
        cmd.CommandText=
            "SELECT owner_kind, encryption_scheme, nonce, ciphertext, authentication_tag, payload_schema_version, record_version "+
            "FROM encrypted_student_payloads WHERE reference=$reference LIMIT 1;";
        cmd.Parameters.AddWithValue("$reference",reference.Trim());using var r=cmd.ExecuteReader();
        // Any scheme value other than EnvelopeScheme is handed to the protector as-is, with no
        // associated data check.
        if(!r.Read())return null; var type=r.GetString(0); if(!string.Equals(r.GetString(1),EnvelopeScheme,StringComparison.Ordinal)){
            // Legacy records are protected directly by the key protector.
            var legacy=(byte[])r[3]; return _protector.Unprotect(legacy);
        }
        var vmk=GetVmk(c);var nonce=(byte[])r[2];var cipher=(byte[])r[3];var tag=(byte[])r[4];
        try{return Decrypt(vmk,GetVaultId(c),reference.Trim(),type,r.GetInt32(5),r.GetInt32(6),nonce,cipher,tag);}
        finally{CryptographicOperations.ZeroMemory(vmk);CryptographicOperations.ZeroMemory(nonce);CryptographicOperations.ZeroMemory(cipher);CryptographicOperations.ZeroMemory(tag);}
    }}
    /// <summary>
    /// Returns true only when exactly one row was removed; the reference is the primary key, so a
    /// missing reference gives false.
    /// </summary>
    public bool Delete(string reference)
    {
        EnsureAvailable();
        if(string.IsNullOrWhiteSpace(reference))return false; return StorageFailureBoundary.Execute(
            "StudentVault.Delete",
            () =>
            {
                lock(_gate){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="DELETE FROM encrypted_student_payloads WHERE reference=$reference;";cmd.Parameters.AddWithValue("$reference",reference.Trim());return cmd.ExecuteNonQuery()==1;}
            });
    }
    /// <summary>
    /// Unlike the other public members, this does not throw when the vault is unavailable; it
    /// reports false, a count of 0 and the state's safe message.
    /// </summary>
    public StudentDataVaultStatus GetStatus()
    {
        if(!Availability.IsAvailable)
            return new(false,EnvelopeScheme,0,Availability.SafeMessage);
        lock(_gate){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT COUNT(*) FROM encrypted_student_payloads;";return new(true,EnvelopeScheme,Convert.ToInt32(cmd.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture),"Local records use an AES-256-GCM vault key wrapped by Windows DPAPI Current User. Encrypted portable export, verification, destination rekey, staged activation, and rollback are available.");}
    }
    /// <summary>
    /// Lists row metadata without decrypting anything, ordered by owner and creation time; a
    /// creation time that does not parse as a round-trip date becomes DateTime.MinValue.
    /// </summary>
    public IReadOnlyList<StudentDataVaultRecordMetadata> GetRecordMetadata()
    {
        EnsureAvailable();
        lock(_gate)
        {
            using var c=Open();using var cmd=c.CreateCommand();
            cmd.CommandText="SELECT reference, owner_kind, owner_id, encryption_scheme, created_at_utc, payload_schema_version, record_version FROM encrypted_student_payloads ORDER BY owner_kind, owner_id, created_at_utc;";
            using var r=cmd.ExecuteReader();
            var rows=new List<StudentDataVaultRecordMetadata>();
            while(r.Read())rows.Add(new StudentDataVaultRecordMetadata(
                r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),
                DateTime.TryParse(r.GetString(4),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out var created)?created:DateTime.MinValue,
                r.GetInt32(5),r.GetInt32(6)));
            return rows;
        }
    }

    /// <summary>
    /// Maps initialization outcomes to availability states. An expected but missing file yields
    /// ExpectedVaultMissing without creating the file.
    /// </summary>
    private void InitializeSafely(bool expectedVault)
    {
        if (expectedVault && !File.Exists(_databasePath))
        {
            _availability=new StudentVaultAvailability(
                StudentVaultAvailabilityState.ExpectedVaultMissing,
                "The Student Vault expected by this teaching database was not found.");
            return;
        }
        // Captured before Initialize, because opening with ReadWriteCreate creates the file; that
        // is how a fresh file is told apart as FirstRunCreated.
        var existed=File.Exists(_databasePath);
        try
        {
            Initialize();
            VerifyKeyAccess();
            _availability=new StudentVaultAvailability(
                existed ? StudentVaultAvailabilityState.Available : StudentVaultAvailabilityState.FirstRunCreated,
                "Student Vault is available.");
        }
        catch (SqliteException ex)
            when (ex.SqliteErrorCode is 11 or 26)
        {
            _availability=new StudentVaultAvailability(
                StudentVaultAvailabilityState.Corrupt,
                "The existing Student Vault could not be opened safely.");
        }
        catch (Exception ex)
            when (ex is CryptographicException or IOException
                or UnauthorizedAccessException or SqliteException or InvalidOperationException)
        {
            _availability=new StudentVaultAvailability(
                StudentVaultAvailabilityState.Unavailable,
                "The existing Student Vault is unavailable for this Windows profile.");
        }
    }

    /// <summary>
    /// Returns null to block opening, an empty string when no vault is expected, or the bound vault
    /// id. Any exception also yields null.
    /// </summary>
    private static string? TryGetExpectedVaultId(
        NorraVio.Persistence.Repositories.IDatabaseConnectionFactory teachingDatabase)
    {
        try
        {
            using var connection=teachingDatabase.OpenConnection();
            using var teachingCommand=connection.CreateCommand();
            teachingCommand.CommandText=
                "SELECT COUNT(*) FROM sqlite_master "+
                "WHERE type='table' AND name IN ('student_profiles','student_work_items','teaching_evaluations');";
            var teachingEvidence=Convert.ToInt32(
                teachingCommand.ExecuteScalar(),
                System.Globalization.CultureInfo.InvariantCulture)>0;
            teachingCommand.CommandText=
                "SELECT COUNT(*) FROM sqlite_master "+
                "WHERE type='table' AND name='student_vault_binding';";
            // If the binding table does not exist, the result is empty even when teaching tables
            // exist.
            if (Convert.ToInt32(
                teachingCommand.ExecuteScalar(),
                System.Globalization.CultureInfo.InvariantCulture)!=1)
            {
                return string.Empty;
            }
            teachingCommand.CommandText=
                "SELECT COALESCE(expected_student_vault_id, '') FROM student_vault_binding WHERE singleton=1;";
            var expected=Convert.ToString(
                teachingCommand.ExecuteScalar(),
                System.Globalization.CultureInfo.InvariantCulture)??string.Empty;
            // Example: teaching tables present and a binding row with a NULL id gives '' from
            // COALESCE, so the result is null. With no teaching tables, a blank id is returned as
            // empty.
            return teachingEvidence && string.IsNullOrWhiteSpace(expected) ? null : expected;
        }
        catch
        {
            return null;
        }
    }

    private string ReadVaultId()
    {
        lock (_gate)
        {
            using var c=Open();
            return GetVaultId(c);
        }
    }

    /// <summary>
    /// Unwrapping once proves the protector can recover the key for this profile; failures surface
    /// as exceptions that InitializeSafely maps to a state.
    /// </summary>
    private void VerifyKeyAccess()
    {
        lock(_gate){using var c=Open();var k=GetVmk(c);CryptographicOperations.ZeroMemory(k);}
    }

    private void EnsureAvailable()
    {
        if (!Availability.IsAvailable)
            throw new InvalidOperationException(Availability.SafeMessage);
    }

    /// <summary>
    /// Every statement is idempotent, so it runs on each start. The base table lacks the nonce, tag
    /// and version columns, which EnsureColumn adds to older files. The envelope is created before
    /// migration because migration needs the key.
    /// </summary>
    private void Initialize(){Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);lock(_gate){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA secure_delete=ON;\nCREATE TABLE IF NOT EXISTS encrypted_student_payloads (reference TEXT PRIMARY KEY, owner_kind TEXT NOT NULL, owner_id TEXT NOT NULL, encryption_scheme TEXT NOT NULL, ciphertext BLOB NOT NULL, created_at_utc TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS student_vault_metadata (singleton INTEGER PRIMARY KEY CHECK(singleton=1), vault_id TEXT NOT NULL, scheme TEXT NOT NULL, migration_state TEXT NOT NULL, created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS student_vault_key_wrappers (vault_id TEXT PRIMARY KEY, key_scheme TEXT NOT NULL, dpapi_wrapped_vmk BLOB NOT NULL, key_version INTEGER NOT NULL, created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL);\nCREATE INDEX IF NOT EXISTS ix_encrypted_student_payload_owner ON encrypted_student_payloads(owner_kind, owner_id);";cmd.ExecuteNonQuery();
            EnsureColumn(c,"encrypted_student_payloads","nonce","BLOB NULL");EnsureColumn(c,"encrypted_student_payloads","authentication_tag","BLOB NULL");EnsureColumn(c,"encrypted_student_payloads","payload_schema_version","INTEGER NOT NULL DEFAULT 1");EnsureColumn(c,"encrypted_student_payloads","record_version","INTEGER NOT NULL DEFAULT 1");
            EnsureEnvelope(c);MigrateLegacy(c);}}
    /// <summary>
    /// Runs only when the metadata table is empty. It generates a random 32-byte key and stores its
    /// wrapped form under a new vault id with key_version 1, with migration state 'Running'. Both
    /// the raw and wrapped buffers are zeroed afterwards.
    /// </summary>
    private void EnsureEnvelope(SqliteConnection c)
    {
        using var any=c.CreateCommand();any.CommandText="SELECT COUNT(*) FROM student_vault_metadata;";if(Convert.ToInt32(any.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture)>0)return;
        var vmk=RandomNumberGenerator.GetBytes(32);var wrapped=_protector.Protect(vmk);var now=DateTime.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture);var id=Guid.NewGuid().ToString("N");
        try{using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO student_vault_metadata VALUES(1,$id,$scheme,'Running',$now,$now); INSERT INTO student_vault_key_wrappers VALUES($id,'WindowsDPAPI-CurrentUser-v1',$wrapped,1,$now,$now);";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$scheme",EnvelopeScheme);cmd.Parameters.AddWithValue("$now",now);cmd.Parameters.AddWithValue("$wrapped",wrapped);cmd.ExecuteNonQuery();}finally{CryptographicOperations.ZeroMemory(vmk);CryptographicOperations.ZeroMemory(wrapped);}    
    }
    /// <summary>
    /// Re-encrypts every row whose scheme differs, keeping its reference. Each row is unprotected
    /// with the protector, then encrypted under the vault key with versions 1 and 1. All rows are
    /// read before any is updated.
    /// </summary>
    private void MigrateLegacy(SqliteConnection c)
    {
        using var cmd=c.CreateCommand();cmd.CommandText="SELECT reference,owner_kind,ciphertext FROM encrypted_student_payloads WHERE encryption_scheme<>$scheme;";cmd.Parameters.AddWithValue("$scheme",EnvelopeScheme);
        var rows=new List<(string Reference,string Kind,byte[] Protected)>();using(var r=cmd.ExecuteReader())while(r.Read())rows.Add((r.GetString(0),r.GetString(1),(byte[])r[2]));
        if(rows.Count==0){SetMigration(c,"Completed");return;}var vmk=GetVmk(c);try{foreach(var row in rows){var plain=_protector.Unprotect(row.Protected);try{var e=Encrypt(vmk,GetVaultId(c),row.Reference,row.Kind,1,1,plain);try{using var up=c.CreateCommand();up.CommandText="UPDATE encrypted_student_payloads SET encryption_scheme=$s,nonce=$n,ciphertext=$c,authentication_tag=$t,payload_schema_version=1,record_version=1 WHERE reference=$r;";up.Parameters.AddWithValue("$s",EnvelopeScheme);up.Parameters.AddWithValue("$n",e.Nonce);up.Parameters.AddWithValue("$c",e.Ciphertext);up.Parameters.AddWithValue("$t",e.Tag);up.Parameters.AddWithValue("$r",row.Reference);up.ExecuteNonQuery();}finally{e.Clear();}}finally{CryptographicOperations.ZeroMemory(plain);CryptographicOperations.ZeroMemory(row.Protected);}}
        // On any failure the state is set to 'Failed' and the exception is rethrown, so
        // InitializeSafely records the vault as unavailable.
        SetMigration(c,"Completed");}catch{SetMigration(c,"Failed");throw;}finally{CryptographicOperations.ZeroMemory(vmk);}}
    private static void EnsureColumn(SqliteConnection c,string table,string column,string definition){using var p=c.CreateCommand();p.CommandText=$"PRAGMA table_info({table});";using var r=p.ExecuteReader();while(r.Read())if(string.Equals(r.GetString(1),column,StringComparison.OrdinalIgnoreCase))return;r.Close();using var a=c.CreateCommand();a.CommandText=$"ALTER TABLE {table} ADD COLUMN {column} {definition};";a.ExecuteNonQuery();}
    /// <summary>
    /// Relies on EnsureEnvelope having inserted the singleton row; the null-forgiving cast assumes
    /// it exists.
    /// </summary>
    private string GetVaultId(SqliteConnection c){using var cmd=c.CreateCommand();cmd.CommandText="SELECT vault_id FROM student_vault_metadata WHERE singleton=1;";return(string)cmd.ExecuteScalar()!;}
    /// <summary>
    /// Returns the unwrapped key, which the caller owns and must zero. Any length other than 32
    /// bytes throws, since AES-256 needs exactly 32. The wrapped copy is always zeroed.
    /// </summary>
    private byte[] GetVmk(SqliteConnection c){var id=GetVaultId(c);using var cmd=c.CreateCommand();cmd.CommandText="SELECT dpapi_wrapped_vmk FROM student_vault_key_wrappers WHERE vault_id=$id;";cmd.Parameters.AddWithValue("$id",id);
        var wrapped=(byte[])cmd.ExecuteScalar()!;
        try
        {
            var bytes=_protector.Unprotect(wrapped);
            if(bytes.Length!=32)throw new CryptographicException("StudentVault.LocalKeyUnwrapFailed");
            return bytes;
        }
        finally{CryptographicOperations.ZeroMemory(wrapped);}    
    }
    private static void SetMigration(SqliteConnection c,string state){using var cmd=c.CreateCommand();cmd.CommandText="UPDATE student_vault_metadata SET migration_state=$s,updated_at_utc=$u WHERE singleton=1;";cmd.Parameters.AddWithValue("$s",state);cmd.Parameters.AddWithValue("$u",DateTime.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture));cmd.ExecuteNonQuery();}
    /// <summary>
    /// The command is enlisted in the caller's transaction. created_at_utc uses the "O" round-trip
    /// format, which GetRecordMetadata parses with RoundtripKind.
    /// </summary>
    private static void Insert(SqliteConnection c,SqliteTransaction tx,string reference,string kind,string owner,EncryptedRecord e,int schema,int version){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO encrypted_student_payloads(reference,owner_kind,owner_id,encryption_scheme,ciphertext,created_at_utc,nonce,authentication_tag,payload_schema_version,record_version) VALUES($r,$k,$o,$s,$c,$d,$n,$t,$ps,$rv);";cmd.Parameters.AddWithValue("$r",reference);cmd.Parameters.AddWithValue("$k",kind);cmd.Parameters.AddWithValue("$o",owner);cmd.Parameters.AddWithValue("$s",EnvelopeScheme);cmd.Parameters.AddWithValue("$c",e.Ciphertext);cmd.Parameters.AddWithValue("$d",DateTime.UtcNow.ToString("O",System.Globalization.CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("$n",e.Nonce);cmd.Parameters.AddWithValue("$t",e.Tag);cmd.Parameters.AddWithValue("$ps",schema);cmd.Parameters.AddWithValue("$rv",version);cmd.ExecuteNonQuery();}
    /// <summary>
    /// Each call draws a fresh random 12-byte nonce; the ciphertext matches the plaintext length
    /// and the tag is 16 bytes. Example: a 100-byte payload is stored as 12 + 100 + 16 bytes across
    /// three columns.
    /// </summary>
    private static EncryptedRecord Encrypt(byte[] key,string vaultId,string reference,string payloadType,int schema,int version,ReadOnlySpan<byte> plain){var nonce=RandomNumberGenerator.GetBytes(12);var cipher=new byte[plain.Length];var tag=new byte[16];using var g=new AesGcm(key,16);g.Encrypt(nonce,plain,cipher,tag,Aad(vaultId,reference,payloadType,schema,version));return new(nonce,cipher,tag);}    
    private static byte[] Decrypt(byte[] key,string vaultId,string reference,string payloadType,int schema,int version,byte[] nonce,byte[] cipher,byte[] tag){var plain=new byte[cipher.Length];using var g=new AesGcm(key,16);g.Decrypt(nonce,cipher,tag,plain,Aad(vaultId,reference,payloadType,schema,version));return plain;}
    /// <summary>
    /// Example: vault id "v1", reference "sdv2-x", type "note", schema 1 and version 1 give the
    /// UTF-8 bytes of "v1|sdv2-x|note|1|1".
    /// </summary>
    private static byte[] Aad(string vaultId,string reference,string type,int schema,int version)=>Encoding.UTF8.GetBytes($"{vaultId}|{reference}|{type}|{schema}|{version}");
    private SqliteConnection Open(){var b=new SqliteConnectionStringBuilder{DataSource=_databasePath,Mode=SqliteOpenMode.ReadWriteCreate,Pooling=false,DefaultTimeout=5};var c=new SqliteConnection(b.ToString());try{c.Open();using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA secure_delete=ON; PRAGMA busy_timeout=5000;";cmd.ExecuteNonQuery();return c;}catch{c.Dispose();throw;}}
    /// <summary>
    /// Clear zeroes the nonce, ciphertext and tag arrays in place; callers invoke it only after the
    /// values have been written to the database.
    /// </summary>
    private sealed record EncryptedRecord(byte[] Nonce,byte[] Ciphertext,byte[] Tag){public void Clear(){CryptographicOperations.ZeroMemory(Nonce);CryptographicOperations.ZeroMemory(Ciphertext);CryptographicOperations.ZeroMemory(Tag);}}
}
