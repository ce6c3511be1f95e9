/*
 * A thrower keyed by activation boundary name, and a factory giving a new output stream for a
 * path.
 */
namespace NorraVio.WinUI.Services.Privacy;

public interface IStudentVaultTransferFaultInjector
{
    void ThrowIfRequested(string activationBoundary);
}

public interface IStudentVaultTransferOutputStreamFactory
{
    Stream CreateNew(string path);
}
