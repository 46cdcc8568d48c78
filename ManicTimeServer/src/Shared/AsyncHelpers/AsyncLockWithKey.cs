/*
 * Gives each key its own one-at-a-time async lock, created on first use and kept in a dictionary
 * with a count of callers that hold it or wait for it. LockAsync raises the count under the
 * dictionary lock and waits outside it. It returns a disposable that releases the semaphore and
 * lowers the count. The entry is removed when the count drops back from 1.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>One asynchronous lock per key; a key's lock is dropped when nobody holds or waits for it.</summary>
public class AsyncLockWithKey
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
        _locks = new Dictionary<string, (SemaphoreSlim, int)>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var existing) ? existing : (new SemaphoreSlim(1, 1), 0);
            // The count rises before waiting, so Leave can't remove a semaphore that another
            // caller is still queued on.
            _locks[key] = (entry.Item1, entry.Item2 + 1);
            semaphore = entry.Item1;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait never got the semaphore, so only the count is undone.
            Leave(key);
            throw;
        }

        return new Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
