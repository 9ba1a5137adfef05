/*
 * Keeps one serial link to the start light open on a background worker and funnels most display,
 * brightness and test commands through a two-lane command queue. Public methods mostly record the
 * desired output and enqueue, while WorkerAsync connects through device discovery when a
 * connection is requested, pings once a second, drops the link after three unanswered probes and
 * writes whatever it dequeues. _portLock guards the port and makes "clear queue, bump output
 * revision, enqueue" one step, and queue generations reject commands queued before the latest
 * Clear. After each successful connect the saved brightness and the test override or live frame
 * are sent again.
 */
using APEX.Motorsport.StartLight.SimHub.Diagnostics;
using APEX.Motorsport.StartLight.SimHub.Core;
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace APEX.Motorsport.StartLight.SimHub.Serial
{
    public sealed class ApexSerialTransport : IDisposable
    {
        private readonly ISerialConnectionFactory _factory;
        private readonly ApexDeviceDiscovery _discovery;
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Started by the constructor and runs until Dispose cancels _lifetime.
        /// </summary>
        private readonly Task _worker;
        /// <summary>
        /// The adopted connection or null; read and replaced only while holding _portLock.
        /// </summary>
        private ISerialConnection _port;
        private readonly object _portLock = new object();
        private readonly SerialCommandQueue _commands = new SerialCommandQueue();
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private volatile bool _autoDetect = true;
        private volatile string _manualPort;
        private volatile bool _autoReconnect = true;
        /// <summary>
        /// The worker attempts discovery only while this is true; connect requests and serial
        /// failures set it, and user disconnects clear it.
        /// </summary>
        private volatile bool _connectRequested;
        /// <summary>
        /// Set by Disconnect and cleared only by RequestConnect; while true, neither Configure nor
        /// HandleFailure asks for a new connection.
        /// </summary>
        private volatile bool _userDisconnected;
        /// <summary>
        /// Becomes 1 on the first Dispose so later calls return at once.
        /// </summary>
        private int _disposed;
        private string _lastCommand = string.Empty;
        private string _lastError = string.Empty;
        private string _connectedPort = string.Empty;
        private string _preferredPort = string.Empty;
        /// <summary>
        /// Counts HandleFailure calls, so it rises even when the reconnect that follows never
        /// succeeds.
        /// </summary>
        private int _reconnectCount;
        /// <summary>
        /// Ticks of the last Pong; ClosePort resets it to 0, which LastHeartbeatUtc reports as
        /// default(DateTime).
        /// </summary>
        private long _lastHeartbeatUtcTicks;
        /// <summary>
        /// Live frame resent after every connect unless a test override is set; starts as OFF.
        /// </summary>
        private string _desiredLiveCommand = ApexProtocol.Off;
        /// <summary>
        /// Bumped on each output change; a fallback repeat fires only if the revision it captured
        /// is still current.
        /// </summary>
        private long _outputRevision;
        private int _globalBrightness = 120;
        /// <summary>
        /// Empty outside test mode; when set it takes the place of the live frame on reconnect.
        /// </summary>
        private string _testOverrideCommand = string.Empty;
        /// <summary>
        /// Lets ClosePort hand Dispose the close started by an earlier failure when no port is left
        /// to close.
        /// </summary>
        private Task _lastRetirement = Task.CompletedTask;

        private static readonly TimeSpan QueuePollInterval = TimeSpan.FromMilliseconds(100);
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan ReconnectScanInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Each probe holds _portLock for up to this long while reading lines.
        /// </summary>
        private const int HeartbeatResponseTimeoutMs = 850;
        private const int MissedHeartbeatsBeforeReconnect = 3;
        /// <summary>
        /// Delay before a live frame is queued a second time, if nothing newer arrived.
        /// </summary>
        private const int FallbackRepeatDelayMs = 300;

        public ApexSerialTransport(ISerialConnectionFactory factory, IPluginLogger logger)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _discovery = new ApexDeviceDiscovery(factory, logger);
            // The worker begins idling right away, checking every 250 ms until a connection is
            // requested.
            _worker = Task.Run(() => WorkerAsync(_lifetime.Token));
        }

        /// <summary>
        /// Read under the lock so it agrees with code that swaps _port out.
        /// </summary>
        public bool IsConnected { get { lock (_portLock) { return _port != null && _port.IsOpen; } } }
        public string ConnectedPort { get { return Volatile.Read(ref _connectedPort); } }
        public string LastKnownPort { get { return Volatile.Read(ref _preferredPort); } }
        public string LastCommand { get { return Volatile.Read(ref _lastCommand); } }
        public string LastError { get { return Volatile.Read(ref _lastError); } }
        public int ReconnectCount { get { return Volatile.Read(ref _reconnectCount); } }
        public DateTime LastHeartbeatUtc
        {
            get
            {
                long ticks = Interlocked.Read(ref _lastHeartbeatUtcTicks);
                return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : default(DateTime);
            }
        }
        /// <summary>
        /// Asks discovery for the port list on each read.
        /// </summary>
        public string[] AvailablePorts { get { return _discovery.GetPortNames(); } }
        /// <summary>
        /// Raised on the worker thread with the adopted port name; subscriber exceptions are logged
        /// and swallowed.
        /// </summary>
        public event Action<string> ConnectionEstablished;

        public void Configure(bool autoDetect, string manualPort, bool autoReconnect, string preferredPort = null)
        {
            // These settings apply to the next discovery attempt; an open link is left as it is.
            _autoDetect = autoDetect; _manualPort = manualPort; _autoReconnect = autoReconnect;
            // Null keeps the stored preferred port; any other value is trimmed and replaces it.
            if (preferredPort != null)
                Volatile.Write(ref _preferredPort, preferredPort.Trim());
            // The worker discards Ping entries when it dequeues them, so this only wakes its 100
            // ms queue wait early.
            if (autoReconnect && !_userDisconnected) { _connectRequested = true; _commands.EnqueueImmediate(ApexProtocol.Ping); }
        }

        public void SetBrightness(int brightness)
        {
            // Clamped to 0..255, for example -5 becomes 0 and 300 becomes 255.
            int value = brightness < 0 ? 0 : brightness > 255 ? 255 : brightness;
            Volatile.Write(ref _globalBrightness, value);
            // When disconnected the value is only stored; TryConnectAsync sends it on the next
            // connect.
            if (IsConnected) _commands.EnqueueImmediate(ApexProtocol.ForBrightness(value));
        }
        /// <summary>
        /// Clears an earlier user disconnect so that failures may trigger automatic reconnects
        /// again.
        /// </summary>
        public void RequestConnect() { _userDisconnected = false; _connectRequested = true; _commands.EnqueueImmediate(ApexProtocol.Ping); }

        public void Disconnect()
        {
            // Set before the background task runs so that neither HandleFailure nor the worker
            // requests a new connection meanwhile.
            _userDisconnected = true; _connectRequested = false;
            // Invalidates any fallback repeat already waiting.
            Interlocked.Increment(ref _outputRevision);
            lock (_portLock)
            {
                Volatile.Write(ref _testOverrideCommand, string.Empty);
                _commands.Clear();
            }
            // OFF and the close run off the caller's thread; the finally clears the request only
            // if no RequestConnect came in meanwhile, but the port is closed either way.
            Task.Run(() =>
            {
                try { if (IsConnected) WriteWithoutReconnect(ApexProtocol.Off); }
                catch (Exception ex) { _logger.Warning("Could not send OFF during disconnect: " + ex.Message); }
                finally { if (_userDisconnected) _connectRequested = false; ClosePort("Disconnected by user."); }
            });
        }

        /// <summary>
        /// Uses the deduplicating live lane, so a frame equal to the last live one since the
        /// previous Clear is not queued again.
        /// </summary>
        public void SendState(ApexDisplayState state) => QueueLiveWithFallback(ApexProtocol.ForState(state), false);
        public void SendLiveImmediate(ApexDisplayState state) => QueueLiveWithFallback(ApexProtocol.ForState(state), true);
        /// <summary>
        /// Replaces the live frame and ends any test override, sends it now and schedules one
        /// repeat, all under the lock so no other output change can interleave.
        /// </summary>
        public void ResetOutput(ApexDisplayState state)
        {
            lock (_portLock)
            {
                _commands.Clear();
                string command = ApexProtocol.ForState(state);
                Volatile.Write(ref _desiredLiveCommand, command);
                Volatile.Write(ref _testOverrideCommand, string.Empty);
                _commands.EnqueueImmediate(command);
                ScheduleFallbackRepeat(command, Interlocked.Increment(ref _outputRevision));
            }
        }

        /// <summary>
        /// Stores the frame as a test override rather than as the live frame; the revision bump
        /// cancels pending live repeats, and no repeat is scheduled for tests.
        /// </summary>
        public void BeginTestOutput(ApexDisplayState state)
        {
            lock (_portLock)
            {
                _commands.Clear();
                string command = ApexProtocol.ForState(state);
                Volatile.Write(ref _testOverrideCommand, command);
                Interlocked.Increment(ref _outputRevision);
                _commands.EnqueueImmediate(command);
            }
        }

        /// <summary>
        /// Does not clear the queue or take the lock, so test steps line up behind whatever is
        /// already pending.
        /// </summary>
        public void SendTestStep(ApexDisplayState state)
        {
            string command = ApexProtocol.ForState(state);
            Volatile.Write(ref _testOverrideCommand, command);
            Interlocked.Increment(ref _outputRevision);
            _commands.EnqueueImmediate(command);
        }

        /// <summary>
        /// Ends test mode: the override is cleared before the queue, and the given state becomes
        /// the live frame with one fallback repeat.
        /// </summary>
        public void RestoreLiveOutput(ApexDisplayState state)
        {
            lock (_portLock)
            {
                Volatile.Write(ref _testOverrideCommand, string.Empty);
                _commands.Clear();
                string command = ApexProtocol.ForState(state);
                Volatile.Write(ref _desiredLiveCommand, command);
                _commands.EnqueueImmediate(command);
                ScheduleFallbackRepeat(command, Interlocked.Increment(ref _outputRevision));
            }
        }

        /// <summary>
        /// Throws before any state changes when validation fails; the normalized command becomes
        /// the test override and is resent after a reconnect.
        /// </summary>
        public void BeginDeveloperTestCommand(string command)
        {
            if (!ApexProtocol.TryValidateDeveloperCommand(command, out string normalized)) throw new ArgumentException("Only uppercase APEX: commands containing letters, numbers, ':' and '_' are allowed.", nameof(command));
            lock (_portLock)
            {
                _commands.Clear();
                Volatile.Write(ref _testOverrideCommand, normalized);
                Interlocked.Increment(ref _outputRevision);
                _commands.EnqueueImmediate(normalized);
            }
        }

        /// <summary>
        /// Same path as SendLiveImmediate.
        /// </summary>
        public void SendImmediate(ApexDisplayState state) => QueueLiveWithFallback(ApexProtocol.ForState(state), true);
        /// <summary>
        /// Queued without clearing and recorded neither as live frame nor as override, so a
        /// reconnect does not resend it.
        /// </summary>
        public void SendDeveloperCommand(string command) { if (!ApexProtocol.TryValidateDeveloperCommand(command, out string normalized)) throw new ArgumentException("Only uppercase APEX: commands containing letters, numbers, ':' and '_' are allowed.", nameof(command)); _commands.EnqueueImmediate(normalized); }

        /// <summary>
        /// Pings directly while holding _portLock for up to 1200 ms, which stalls the worker's
        /// writes and heartbeats meanwhile. Lines other than Pong are read and dropped, and read
        /// timeouts just retry until the deadline. Serial errors close the link through
        /// HandleFailure and give false; cancellation throws.
        /// </summary>
        public async Task<bool> TestConnectionAsync(CancellationToken token)
        {
            if (!IsConnected) return false;
            return await Task.Run(() =>
            {
                lock (_portLock)
                {
                    if (_port == null || !_port.IsOpen) return false;
                    try
                    {
                        _port.WriteLine(ApexProtocol.Ping);
                        DateTime deadline = DateTime.UtcNow.AddMilliseconds(1200);
                        while (DateTime.UtcNow < deadline)
                        {
                            token.ThrowIfCancellationRequested();
                            try { if ((_port.ReadLine() ?? string.Empty).Trim() == ApexProtocol.Pong) return true; } catch (TimeoutException) { }
                        }
                    }
                    catch (Exception ex) when (IsSerialException(ex)) { HandleFailure(ex); }
                    return false;
                }
            }, token).ConfigureAwait(false);
        }

        private async Task WorkerAsync(CancellationToken token)
        {
            DateTime nextHeartbeatUtc = DateTime.UtcNow + HeartbeatInterval;
            int missedHeartbeats = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // While disconnected, the loop either idles or tries one discovery per pass
                    // and skips heartbeats and queue reads.
                    if (!IsConnected)
                    {
                        if (!_connectRequested)
                        {
                            await Task.Delay(250, token).ConfigureAwait(false);
                            continue;
                        }
                        if (!await TryConnectAsync(token).ConfigureAwait(false))
                        {
                            // Without auto reconnect a single failed attempt ends the request
                            // until RequestConnect or Configure sets it again.
                            if (!_autoReconnect) _connectRequested = false;
                            await Task.Delay(ReconnectScanInterval, token).ConfigureAwait(false);
                            continue;
                        }
                        // A new link starts with a clean miss count and its first probe one
                        // interval after adoption.
                        missedHeartbeats = 0;
                        nextHeartbeatUtc = DateTime.UtcNow + HeartbeatInterval;
                    }

                    if (DateTime.UtcNow >= nextHeartbeatUtc)
                    {
                        try
                        {
                            // False means no Pong within 850 ms or no open port; one Pong resets
                            // the count.
                            if (ProbeConnectedPort(token)) missedHeartbeats = 0;
                            else missedHeartbeats++;
                        }
                        catch (Exception ex) when (IsSerialException(ex))
                        {
                            HandleFailure(ex);
                            missedHeartbeats = 0;
                            // HandleFailure has closed the port, so the next pass goes back to the
                            // connect branch.
                            continue;
                        }
                        nextHeartbeatUtc = DateTime.UtcNow + HeartbeatInterval;
                        // For example, probes with no Pong at 1 s, 2.85 s and 4.7 s reach the
                        // limit and the link is dropped.
                        if (missedHeartbeats >= MissedHeartbeatsBeforeReconnect)
                        {
                            HandleFailure(new TimeoutException("APEX heartbeat failed three times; connection is no longer healthy."));
                            missedHeartbeats = 0;
                            continue;
                        }
                    }

                    // Waits at most 100 ms, so the heartbeat time is checked at least that often;
                    // a timeout gives null.
                    QueuedCommand command = await _commands.DequeueAsync(QueuePollInterval, token).ConfigureAwait(false);
                    if (command == null || command.Command == ApexProtocol.Ping) continue;
                    WriteQueued(command);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (ObjectDisposedException) when (token.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // Any other error is recorded, logged, and followed by a one-second pause; the
                    // loop keeps running.
                    Volatile.Write(ref _lastError, ex.Message);
                    _logger.Error("Serial worker recovered from an unexpected error.", ex);
                    try { await Task.Delay(1000, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        private async Task<bool> TryConnectAsync(CancellationToken token)
        {
            // The discovery result is disposed when this block ends, after its open connection has
            // been taken out on success.
            using (DiscoveryResult result = await _discovery.FindAsync(_manualPort, _autoDetect, Volatile.Read(ref _preferredPort), token).ConfigureAwait(false))
            {
                if (!result.Success)
                {
                    // A busy port gets a message that depends on auto-detect; otherwise
                    // discovery's error is used, and "Device not found." stands in when that is
                    // null.
                    string error = result.PortInUse
                        ? (_autoDetect
                            ? result.PortName + " is currently in use; APEX handshake could not be performed."
                            : "APEX Start Light detected, but " + result.PortName + " is currently in use.")
                        : result.Error;
                    Volatile.Write(ref _lastError, error ?? "Device not found.");
                    if (result.PortInUse) _logger.Warning(error);
                    return false;
                }

                ISerialConnection adopted = null;
                try
                {
                    adopted = result.TakeConnection();
                    if (adopted == null || !adopted.IsOpen)
                        throw new System.IO.IOException("APEX discovery did not provide an open serial connection.");
                    // A Disconnect during discovery clears the request, so the freshly opened
                    // connection is retired instead of adopted.
                    if (!_connectRequested)
                    {
                        SerialConnectionRetirement.Retire(adopted, _logger, "Cancelled discovery connection");
                        adopted = null;
                        return false;
                    }
                    lock (_portLock) _port = adopted;
                    Volatile.Write(ref _connectedPort, result.PortName);
                    Volatile.Write(ref _preferredPort, result.PortName);
                    Volatile.Write(ref _lastError, string.Empty);
                    lock (_portLock)
                    {
                        // Drops everything queued while disconnected and bumps the generation,
                        // then queues brightness first and the test override, or the live frame if
                        // none is set.
                        _commands.Clear();
                        _commands.EnqueueImmediate(ApexProtocol.ForBrightness(Volatile.Read(ref _globalBrightness)));
                        string testCommand = Volatile.Read(ref _testOverrideCommand);
                        _commands.EnqueueImmediate(string.IsNullOrEmpty(testCommand) ? Volatile.Read(ref _desiredLiveCommand) : testCommand);
                    }
                    _logger.Info("Handshake successful; open discovery connection adopted on " + result.PortName + ".");
                    try { ConnectionEstablished?.Invoke(result.PortName); }
                    catch (Exception ex) { _logger.Warning("Connection-established subscriber failed: " + ex.Message); }
                    return true;
                }
                catch (Exception ex) when (IsSerialException(ex))
                {
                    // If the failure came before _port was set, the connection is retired here;
                    // once adopted, HandleFailure's ClosePort retires it instead.
                    if (!ReferenceEquals(adopted, _port))
                        SerialConnectionRetirement.Retire(adopted, _logger, "Failed connection adoption");
                    HandleFailure(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Throws IOException only when there is no open port; write errors become HandleFailure
        /// calls and are not rethrown.
        /// </summary>
        private void Write(string command)
        {
            lock (_portLock)
            {
                if (_port == null || !_port.IsOpen) throw new System.IO.IOException("Serial port is not connected.");
                try { _port.WriteLine(command); Volatile.Write(ref _lastCommand, command); _logger.Debug("Serial TX " + command); }
                catch (Exception ex) when (IsSerialException(ex)) { HandleFailure(ex); }
            }
        }

        /// <summary>
        /// Returns quietly when there is no port and lets write exceptions reach the caller, so
        /// Disconnect can log them without starting a reconnect.
        /// </summary>
        private void WriteWithoutReconnect(string command)
        {
            lock (_portLock)
            {
                if (_port == null || !_port.IsOpen) return;
                _port.WriteLine(command);
                Volatile.Write(ref _lastCommand, command);
                _logger.Debug("Serial TX " + command);
            }
        }

        private void WriteQueued(QueuedCommand command)
        {
            lock (_portLock)
            {
                // Checked under the lock that also guards Clear, so a command dequeued just before
                // a Clear is dropped and never written.
                if (command.Generation != _commands.Generation) return;
                Write(command.Command);
            }
        }

        /// <summary>
        /// The revision is taken inside the lock, so a later output change always gets a higher
        /// number and cancels this frame's repeat.
        /// </summary>
        private void QueueLiveWithFallback(string command, bool immediate)
        {
            long revision;
            lock (_portLock)
            {
                Volatile.Write(ref _desiredLiveCommand, command);
                revision = Interlocked.Increment(ref _outputRevision);
                _commands.Clear();
                if (immediate) _commands.EnqueueImmediate(command);
                else _commands.EnqueueLive(command);
            }
            ScheduleFallbackRepeat(command, revision);
        }

        /// <summary>
        /// async void, so every exception is caught here; Dispose cancels the delay, and an
        /// ObjectDisposedException from a disposed queue is ignored too.
        /// </summary>
        private async void ScheduleFallbackRepeat(string command, long revision)
        {
            try
            {
                await Task.Delay(FallbackRepeatDelayMs, _lifetime.Token).ConfigureAwait(false);
                // Skipped when any newer output change arrived or the link is down. The check and
                // the enqueue hold _portLock, so a newer frame cannot be queued between them.
                lock (_portLock)
                {
                    if (revision != Interlocked.Read(ref _outputRevision) || !IsConnected) return;
                    _commands.EnqueueImmediate(command);
                }
                _logger.Debug("Fallback repeat queued for " + command + ".");
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { _logger.Warning("Fallback repeat could not be queued: " + ex.Message); }
        }

        /// <summary>
        /// Sends Ping and reads lines until Pong or the 850 ms deadline, holding _portLock
        /// throughout; a Pong stores the heartbeat time and clears the last error.
        /// </summary>
        private bool ProbeConnectedPort(CancellationToken token)
        {
            lock (_portLock)
            {
                if (_port == null || !_port.IsOpen) return false;
                _port.WriteLine(ApexProtocol.Ping);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(HeartbeatResponseTimeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        string response = (_port.ReadLine() ?? string.Empty).Trim();
                        if (string.Equals(response, ApexProtocol.Pong, StringComparison.Ordinal))
                        {
                            Interlocked.Exchange(ref _lastHeartbeatUtcTicks, DateTime.UtcNow.Ticks);
                            Volatile.Write(ref _lastError, string.Empty);
                            return true;
                        }
                    }
                    catch (TimeoutException) { }
                }
                return false;
            }
        }

        /// <summary>
        /// Counts and logs the failure and starts closing the port without waiting for the close to
        /// finish.
        /// </summary>
        private void HandleFailure(Exception ex)
        {
            Volatile.Write(ref _lastError, ex.Message);
            Interlocked.Increment(ref _reconnectCount);
            _logger.Error("Serial connection lost; reconnect scheduled.", ex);
            _ = ClosePort("Serial failure.");
            // Asks for a reconnect only when auto reconnect is on and the user has not
            // disconnected.
            _connectRequested = _autoReconnect && !_userDisconnected;
        }
        /// <summary>
        /// The port is swapped out under the lock so writers see null at once; close and dispose
        /// run outside it on a background task.
        /// </summary>
        private Task ClosePort(string reason)
        {
            ISerialConnection closing;
            lock (_portLock)
            {
                closing = _port;
                _port = null;
                Volatile.Write(ref _connectedPort, string.Empty);
                Interlocked.Exchange(ref _lastHeartbeatUtcTicks, 0);
            }
            // Nothing to close: hands back the last retirement so Dispose still waits on a close
            // that a failure started.
            if (closing == null) return Volatile.Read(ref _lastRetirement);
            _logger.Info(reason);
            Task retirement = SerialConnectionRetirement.Retire(closing, _logger, reason);
            Volatile.Write(ref _lastRetirement, retirement);
            return retirement;
        }
        /// <summary>
        /// These exception types count as link failures; any other type reaches the worker's
        /// general catch instead.
        /// </summary>
        private static bool IsSerialException(Exception ex) => ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is TimeoutException || ex is ArgumentException;
        /// <summary>
        /// OFF is written before the worker is cancelled, the worker and the port close each get up
        /// to two seconds, and only then are the queue and token source disposed.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { if (IsConnected) Write(ApexProtocol.Off); }
            catch (Exception ex) { _logger.Warning("Could not send OFF during shutdown: " + ex.Message); }
            _lifetime.Cancel();
            try { _worker.Wait(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) { _logger.Warning("Serial worker did not stop cleanly: " + ex.Message); }
            Task retirement = ClosePort("Serial transport stopped.");
            try
            {
                if (!retirement.Wait(TimeSpan.FromSeconds(2)))
                    _logger.Warning("Serial handle retirement is still running after the shutdown grace period.");
            }
            catch (Exception ex) { _logger.Warning("Serial handle retirement wait failed: " + ex.Message); }
            _commands.Dispose();
            _lifetime.Dispose();
        }
    }
}
