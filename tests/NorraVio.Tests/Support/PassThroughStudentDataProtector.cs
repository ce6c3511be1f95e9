using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.Tests.Support;

/// <summary>DPAPI exists only on Windows; tests that build the app's services give the student vault this pass-through protector.</summary>
public sealed class PassThroughStudentDataProtector : IStudentDataProtector
{
    public byte[] Protect(ReadOnlySpan<byte> plaintext) => plaintext.ToArray();

    public byte[] Unprotect(ReadOnlySpan<byte> ciphertext) => ciphertext.ToArray();
}
