/*
 * Supplies a fault injector whose checkpoint hook does nothing, plus an internal exception type
 * that carries only a message.
 */
#nullable enable

namespace NorraVio.WinUI.Services.Privacy;

public sealed class NoOpStudentDataBoundaryMigrationFaultInjector : IStudentDataBoundaryMigrationFaultInjector
{
    public void ThrowIfRequested(string checkpoint)
    {
    }
}

internal sealed class StudentDataBoundaryMigrationConflictException : Exception
{
    public StudentDataBoundaryMigrationConflictException(string message) : base(message) { }
}
