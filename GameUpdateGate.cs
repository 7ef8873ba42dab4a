/*
 * Makes game launches and update preparation exclude each other through one single-slot semaphore.
 * A launch takes the slot without waiting and receives a disposable lease, or null when the slot
 * is busy. Preparation polls every 250 ms until it holds the slot and the callback reports no
 * outside game. It then runs the prepare callback while still holding the slot.
 */
namespace ZalreMex.Launcher;

public sealed class GameUpdateGate
{
    private readonly SemaphoreSlim activity = new(1, 1);

    public IDisposable? TryEnterGame()
    {
        return activity.Wait(0) ? new Lease(activity) : null;
    }

    public async Task RunWhenIdle(Func<bool> externalGameRunning,
        Func<Task> prepare, Action? waiting = null,
        Action<bool>? preparing = null, CancellationToken token = default)
    {
        var nextNotice = DateTimeOffset.MinValue;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (!await activity.WaitAsync(0, token))
            {
                ReportWaiting();
                await Task.Delay(250, token);
                continue;
            }
            using var lease = new Lease(activity);
            if (externalGameRunning())
            {
                // Releasing here lets a launch take the slot during the delay; the later
                // using-dispose is then ignored.
                lease.Dispose();
                ReportWaiting();
                await Task.Delay(250, token);
                continue;
            }
            token.ThrowIfCancellationRequested();
            try
            {
                preparing?.Invoke(true);
                await prepare();
                return;
            }
            finally
            { preparing?.Invoke(false); }
        }

        void ReportWaiting()
        {
            // The waiting callback fires at most once per minute, and the first time at once,
            // since nextNotice starts at MinValue.
            if (DateTimeOffset.UtcNow < nextNotice)
            { return; }
            waiting?.Invoke();
            nextNotice = DateTimeOffset.UtcNow.AddMinutes(1);
        }
    }

    private sealed class Lease(SemaphoreSlim semaphore) : IDisposable
    {
        private SemaphoreSlim? owned = semaphore;

        public void Dispose()
        {
            Interlocked.Exchange(ref owned, null)?.Release();
        }
    }
}
