/*
 * Each generation call takes a lease whose token cancels when the caller's token does or when the
 * application exits. Leases sit in one set guarded by a lock that the lease's Dispose also takes,
 * and callers must dispose a lease to remove it. Once exit is confirmed, every registered lease is
 * aborted and Begin throws.
 */
namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Process-lifetime owner of generation cancellation.
/// </summary>
public sealed class AiGenerationLifetime
{
    public static AiGenerationLifetime Application { get; } = new();

    private readonly object gate = new();
    private readonly HashSet<RequestLease> requests = [];

    public bool ExitConfirmed { get; private set; }
    public bool HasActiveRequests { get { lock (gate) return requests.Count > 0; } }

    public RequestLease Begin(CancellationToken caller)
    {
        lock (gate)
        {
            // The lease is added under the same lock ConfirmExit holds, so none can slip in after
            // the exit sweep without being aborted.
            if (ExitConfirmed) throw new OperationCanceledException("Application exit was confirmed.");
            var lease = new RequestLease(this, caller);
            requests.Add(lease);
            return lease;
        }
    }

    public void ConfirmExit()
    {
        lock (gate)
        {
            ExitConfirmed = true;
            foreach (var request in requests.ToArray()) request.AbortForExit();
        }
    }

    /// <summary>
    /// Aborts current leases without setting ExitConfirmed, so Begin keeps accepting new requests.
    /// </summary>
    public void AbortActiveRequestsForExit()
    {
        lock (gate)
        {
            foreach (var request in requests.ToArray()) request.AbortForExit();
        }
    }

    public sealed class RequestLease : IDisposable
    {
        private readonly AiGenerationLifetime owner;
        private readonly CancellationTokenSource cancellation;
        private readonly IDisposable evidence;

        public CancellationToken Token => cancellation.Token;

        internal RequestLease(AiGenerationLifetime owner, CancellationToken caller)
        {
            this.owner = owner;
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(caller);
            evidence = new Runtime.RuntimeCancellationEvidence
            {
                CallerToken = Token,
                LinkedToken = caller
            }.Enter();
        }

        internal void AbortForExit()
        {
            Runtime.RuntimeCancellationEvidence.MarkUserStop(Token);
            cancellation.CancelAsync();
        }

        /// <summary>
        /// Removal waits for any abort sweep holding the lock, and the token source is disposed
        /// only after the lease has left the set, so no later sweep reaches a disposed source.
        /// </summary>
        public void Dispose()
        {
            lock (owner.gate) owner.requests.Remove(this);
            evidence.Dispose();
            cancellation.Dispose();
        }
    }
}
