using System.Collections.Concurrent;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Ambient record of why a runtime request may be cancelled. Enter makes it Current for the async
/// flow until the returned scope is disposed; MarkUserStop records, before Cancel, that a token is
/// being cancelled by the user, so the provider can tell a user stop from a timeout.
/// </summary>
public sealed class RuntimeCancellationEvidence
{
    private static readonly AsyncLocal<RuntimeCancellationEvidence?> CurrentEvidence = new();
    private static readonly ConcurrentDictionary<CancellationToken, byte> UserStoppedTokens = new();

    public static RuntimeCancellationEvidence? Current => CurrentEvidence.Value;

    public CancellationToken CallerToken { get; set; }
    public CancellationToken LinkedToken { get; set; }
    public bool CallerIsUserCommand { get; set; }
    public bool ExplicitUserStop { get; set; }

    public bool UserSignaled =>
        ExplicitUserStop ||
        (CallerToken.CanBeCanceled && UserStoppedTokens.ContainsKey(CallerToken)) ||
        (LinkedToken.CanBeCanceled && UserStoppedTokens.ContainsKey(LinkedToken));

    public static void MarkUserStop(CancellationToken token)
    {
        if (token.CanBeCanceled)
        {
            UserStoppedTokens[token] = 0;
        }
    }

    public IDisposable Enter()
    {
        var previous = CurrentEvidence.Value;
        CurrentEvidence.Value = this;
        return new Scope(this, previous);
    }

    private sealed class Scope(RuntimeCancellationEvidence evidence, RuntimeCancellationEvidence? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (ReferenceEquals(CurrentEvidence.Value, evidence))
            {
                CurrentEvidence.Value = previous;
            }

            // Marks end with the outermost scope that holds the token, so the set does not grow
            // with every finished request.
            if (previous is null)
            {
                UserStoppedTokens.TryRemove(evidence.CallerToken, out _);
                UserStoppedTokens.TryRemove(evidence.LinkedToken, out _);
            }
        }
    }
}
