/*
 * Contracts for the student data vault: its availability state, a protector that turns plaintext
 * bytes into ciphertext and back, and the vault itself, where Store returns a string reference
 * that Read and Delete then take.
 */
using System.Security.Cryptography;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Privacy;

public interface IStudentVaultAvailability
{
    StudentVaultAvailability Availability { get; }
}

public interface IStudentDataProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> ciphertext);
}

public interface IStudentDataVault
{
    string Store(string ownerKind, string ownerId, ReadOnlySpan<byte> plaintext);
    byte[] Read(string reference);
    bool Delete(string reference);
    StudentDataVaultStatus GetStatus();
    IReadOnlyList<StudentDataVaultRecordMetadata> GetRecordMetadata();
}

public interface IStudentVaultPersistenceFaultInjector
{
    void ThrowIfRequested(string checkpoint);
}

public enum StudentVaultAvailabilityState
{
    /// <summary>
    /// Zero, so a default availability state is Available.
    /// </summary>
    Available = 0,
    FirstRunCreated,
    ExpectedVaultMissing,
    Corrupt,
    Unavailable
}
