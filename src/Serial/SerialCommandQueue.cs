/*
 * Holds outgoing commands in two lanes, with an immediate lane that each dequeue checks before a
 * live lane and a semaphore counting queued entries for consumers to wait on. A live command equal
 * to the previous live one since the last Clear or ResetLiveDeduplication is dropped. Clear bumps
 * a generation number that each entry carries, letting a consumer reject entries taken before the
 * clear, and enqueue and clear share one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace APEX.Motorsport.StartLight.SimHub.Serial
{
    public sealed class SerialCommandQueue : IDisposable
    {
        private readonly ConcurrentQueue<QueuedCommand> _immediate = new ConcurrentQueue<QueuedCommand>();
        private readonly ConcurrentQueue<QueuedCommand> _live = new ConcurrentQueue<QueuedCommand>();
        /// <summary>
        /// One permit per queued entry; Clear drains it back to zero.
        /// </summary>
        private readonly SemaphoreSlim _available = new SemaphoreSlim(0);
        private readonly object _dedupeLock = new object();
        private string _lastLiveCommand;
        private int _generation;
        private bool _disposed;

        public int Count
        {
            get { return _immediate.Count + _live.Count; }
        }

        public int Generation
        {
            get { return Volatile.Read(ref _generation); }
        }

        /// <summary>
        /// Returns false and queues nothing when the command repeats the last live one.
        /// </summary>
        public bool EnqueueLive(string command)
        {
            // Whitespace-only commands also throw ArgumentNullException.
            if (string.IsNullOrWhiteSpace(command)) throw new ArgumentNullException(nameof(command));
            lock (_dedupeLock)
            {
                ThrowIfDisposed();
                if (string.Equals(_lastLiveCommand, command, StringComparison.Ordinal)) return false;
                _lastLiveCommand = command;
                _live.Enqueue(new QueuedCommand(command, false, _generation));
                _available.Release();
                return true;
            }
        }

        public void EnqueueImmediate(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) throw new ArgumentNullException(nameof(command));
            lock (_dedupeLock)
            {
                ThrowIfDisposed();
                _immediate.Enqueue(new QueuedCommand(command, true, _generation));
                _available.Release();
            }
        }

        public async Task<QueuedCommand> DequeueAsync(CancellationToken token)
        {
            while (true)
            {
                // A permit can outlive its entry when Clear runs concurrently, so empty lanes lead
                // to another wait instead of a null result.
                await _available.WaitAsync(token).ConfigureAwait(false);
                QueuedCommand result;
                if (_immediate.TryDequeue(out result)) return result;
                if (_live.TryDequeue(out result)) return result;
            }
        }

        public async Task<QueuedCommand> DequeueAsync(TimeSpan timeout, CancellationToken token)
        {
            // Zero or negative means a single non-blocking check, and spans past int.MaxValue
            // milliseconds are capped; for example 100 ms stays 100.
            int milliseconds = timeout <= TimeSpan.Zero
                ? 0
                : (timeout.TotalMilliseconds >= int.MaxValue ? int.MaxValue : (int)timeout.TotalMilliseconds);
            while (await _available.WaitAsync(milliseconds, token).ConfigureAwait(false))
            {
                QueuedCommand result;
                if (_immediate.TryDequeue(out result)) return result;
                if (_live.TryDequeue(out result)) return result;
            }
            // Reached only when the wait times out without a permit.
            return null;
        }

        public void ResetLiveDeduplication()
        {
            lock (_dedupeLock)
                _lastLiveCommand = null;
        }

        public void Clear()
        {
            lock (_dedupeLock)
            {
                ThrowIfDisposed();
                Interlocked.Increment(ref _generation);
                QueuedCommand ignored;
                while (_immediate.TryDequeue(out ignored)) { }
                while (_live.TryDequeue(out ignored)) { }
                // Zero-timeout waits take each leftover permit so the count matches the now-empty
                // lanes.
                while (_available.Wait(0)) { }
                _lastLiveCommand = null;
            }
        }

        public void Dispose()
        {
            lock (_dedupeLock)
            {
                if (_disposed) return;
                _disposed = true;
                // Later enqueues and clears throw ObjectDisposedException, and waits on the
                // disposed semaphore throw as well.
                _available.Dispose();
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SerialCommandQueue));
        }
    }

    /// <summary>
    /// Immutable snapshot of a command, the lane it used and the queue generation at enqueue time.
    /// </summary>
    public sealed class QueuedCommand
    {
        public QueuedCommand(string command, bool immediate, int generation)
        {
            Command = command;
            Immediate = immediate;
            Generation = generation;
        }

        public string Command { get; }
        public bool Immediate { get; }
        public int Generation { get; }
    }
}
