using System;
using System.Threading;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

// Value-only repository credential diagnostics. Instances, validity,
// expiration, token handles, broker text, tokens, authorization values,
// headers, and exception messages remain outside this observation.
// The non-credential fields are repository-query failure fallbacks only; the
// isolated credential lifecycle never sets Stage, HttpStatus, or SafeReason.
public sealed record ContractsRepositoryCredentialObservation(
    string State,
    double? ElapsedMilliseconds = null,
    string? FailureCategory = null,
    string Stage = "Credential",
    int? HttpStatus = null,
    string? SafeReason = null);

public static class ContractsRepositoryCredentialDiagnostics
{
    /// <summary>
    /// AsyncLocal confines the observer to the current async flow, so concurrent requests do not
    /// see each other's credential events.
    /// </summary>
    private static readonly AsyncLocal<Action<ContractsRepositoryCredentialObservation>?> Observer = new();

    /// <summary>
    /// Observers chain onto the ones already in this async flow; disposing the scope restores the
    /// previous delegate, so scopes must be disposed in reverse order of capture.
    /// </summary>
    public static IDisposable Capture(Action<ContractsRepositoryCredentialObservation> observer)
    {
        var previous = Observer.Value;
        Observer.Value = previous + observer;
        return new Scope(previous);
    }

    internal static void Record(ContractsRepositoryCredentialObservation value) => Observer.Value?.Invoke(value);

    private sealed class Scope(Action<ContractsRepositoryCredentialObservation>? previous) : IDisposable
    {
        public void Dispose() => Observer.Value = previous;
    }
}
