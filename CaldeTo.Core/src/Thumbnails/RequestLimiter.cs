namespace CaldeTo.Core.Thumbnails;

/// <summary>
/// Suspending semaphore for preview generation; AcquireAsync takes CancellationToken.
/// Scroll past a cell cancels its pending waiter instead of holding a queue slot.
/// </summary>
public sealed class RequestLimiter
{
    private readonly object _gate = new();
    private readonly List<TaskCompletionSource<bool>> _waiters = [];
    private int _running;
    private int _limit;

    public RequestLimiter(int limit) => _limit = limit;

    public async Task<bool> AcquireAsync(CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return false;
        TaskCompletionSource<bool> tcs;
        lock (_gate)
        {
            // A free slot is taken at once without allocating a waiter.
            if (_running < _limit) { _running++; return true; }
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Add(tcs);
        }
        using var registration = ct.Register(() =>
        {
            bool cancelled;
            lock (_gate) cancelled = _waiters.Remove(tcs);
            // Only the side that removes the waiter completes it, so cancellation and Release
            // never both signal the same waiter.
            if (cancelled) tcs.TrySetResult(false);
        });
        bool acquired = await tcs.Task.ConfigureAwait(false);
        // A late handoff must not run a completion after cancellation won the race.
        if (acquired && ct.IsCancellationRequested) { Release(); return false; }
        return acquired;
    }

    public void Release()
    {
        TaskCompletionSource<bool>? next = null;
        lock (_gate)
        {
            if (_waiters.Count > 0)
            {
                // The newest waiter is served first, so cells that just scrolled into view are
                // fetched before older ones.
                next = _waiters[^1];
                _waiters.RemoveAt(_waiters.Count - 1);      // hand the slot to a waiter
            }
            else
            {
                // When a slot is handed to a waiter, _running is unchanged because the slot moves
                // rather than frees; clamping keeps it from going negative.
                _running = Math.Max(_running - 1, 0);
            }
        }
        next?.TrySetResult(true);
    }
}
