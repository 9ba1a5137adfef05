/*
 * Locates the start light by probing serial ports with a ping/pong handshake. FindAsync picks the
 * ports to try: the single manual port, or every port name with the preferred one first. Each port
 * is probed on a thread-pool task, which opens it, sends the ping line and waits for the exact
 * pong line. On a miss the probe may ask the connection to recover its session and try once more.
 * A successful probe hands the still-open connection to the caller inside a DiscoveryResult, and
 * on every other outcome the finally block retires the port.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using APEX.Motorsport.StartLight.SimHub.Diagnostics;

namespace APEX.Motorsport.StartLight.SimHub.Serial
{
    public sealed class ApexDeviceDiscovery
    {
        private readonly ISerialConnectionFactory _factory;
        private readonly IPluginLogger _logger;

        public ApexDeviceDiscovery(ISerialConnectionFactory factory, IPluginLogger logger = null)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _logger = logger;
        }

        /// <summary>
        /// Any exception from the factory yields an empty array, so an auto scan simply finds
        /// nothing. That includes a null list failing in OrderBy.
        /// </summary>
        public string[] GetPortNames()
        {
            try { return _factory.GetPortNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(); }
            catch { return new string[0]; }
        }

        /// <summary>
        /// The first success wins. A busy port ends a manual search at once, but during an auto
        /// scan the last busy result is only kept as a fallback: with COM3 busy and COM5 silent,
        /// COM3's InUse result is returned instead of NotFound. A blank manual port is skipped and
        /// gives NotFound.
        /// </summary>
        public async Task<DiscoveryResult> FindAsync(string manualPort, bool autoDetect, string preferredPort, CancellationToken token)
        {
            var ports = autoDetect ? OrderPorts(GetPortNames(), preferredPort) : new[] { manualPort };
            DiscoveryResult busy = null;
            foreach (var port in ports)
            {
                token.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(port)) continue;
                // Because && binds tighter than ||, the pattern test applies only to the third
                // case. Recovery is allowed for a manual port, the preferred port, or a port the
                // factory reports as a device USB port; other scanned ports get only the plain
                // handshake.
                bool recoverKnownCdcSession = !autoDetect
                    || string.Equals(port, preferredPort, StringComparison.OrdinalIgnoreCase)
                    || _factory is IApexUsbPortProvider cdcProvider
                        && cdcProvider.IsApexUsbPort(port);
                var result = await ProbeAsync(port, token, recoverKnownCdcSession).ConfigureAwait(false);
                if (result.Success) return result;
                if (result.PortInUse)
                {
                    busy = result;
                    if (!autoDetect) return result;
                }
            }
            return busy ?? DiscoveryResult.NotFound();
        }

        /// <summary>
        /// Sort key 0 puts the preferred port first and the rest follow alphabetically, so COM1,
        /// com4, COM3 with preferred "COM4" becomes com4, COM1, COM3. A preferred port missing from
        /// the list is not added.
        /// </summary>
        private static string[] OrderPorts(string[] ports, string preferredPort)
        {
            if (string.IsNullOrWhiteSpace(preferredPort)) return ports;
            return ports.OrderBy(p => string.Equals(p, preferredPort, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public Task<DiscoveryResult> ProbeAsync(string portName, CancellationToken token, bool recoverKnownCdcSession = false)
        {
            return Task.Run(() => Probe(portName, token, recoverKnownCdcSession), token);
        }

        private DiscoveryResult Probe(string portName, CancellationToken token, bool recoverKnownCdcSession)
        {
            // Access denial is the only exception reported as InUse, and the listed IO, state,
            // timeout and argument errors become Failed. Anything else, such as cancellation
            // thrown in the handshake, propagates after finally has retired the port.
            ISerialConnection port = null;
            try
            {
                port = _factory.Create(portName, ApexProtocol.BaudRate, 200, 500);
                port.Open();
                if (TryHandshake(port, token, 1200))
                {
                    // Ownership passes to the caller only after a valid response.
                    var result = DiscoveryResult.Found(portName, port);
                    // Clearing the local keeps the finally block from retiring the connection now
                    // held by the result.
                    port = null;
                    return result;
                }

                // The retry runs only when the caller permits it and the connection supports
                // recovery, and it waits 1500 ms instead of 1200 ms.
                if (recoverKnownCdcSession && port is ICdcSessionRecovery cdcRecovery)
                {
                    _logger?.Info("Reinitializing TinyUSB CDC session on known APEX port " + portName + ".");
                    cdcRecovery.RecoverCdcSession();
                    if (TryHandshake(port, token, 1500))
                    {
                        var recovered = DiscoveryResult.Found(portName, port);
                        port = null;
                        return recovered;
                    }
                }

                return DiscoveryResult.NotFound(portName);
            }
            catch (UnauthorizedAccessException ex) { return DiscoveryResult.InUse(portName, ex.Message); }
            catch (System.IO.IOException ex) { return DiscoveryResult.Failed(portName, ex.Message); }
            catch (InvalidOperationException ex) { return DiscoveryResult.Failed(portName, ex.Message); }
            catch (TimeoutException ex) { return DiscoveryResult.Failed(portName, ex.Message); }
            catch (ArgumentException ex) { return DiscoveryResult.Failed(portName, ex.Message); }
            finally
            {
                if (port != null)
                    SerialConnectionRetirement.Retire(port, _logger, "Discovery probe on " + portName);
            }
        }

        /// <summary>
        /// The ping is written once, then lines are read until one, once trimmed, equals the pong
        /// exactly. Other lines and read timeouts are ignored, and a null line counts as empty. The
        /// deadline is checked only between reads, so a blocked read can run past it.
        /// </summary>
        private static bool TryHandshake(ISerialConnection port, CancellationToken token, int timeoutMs)
        {
            port.WriteLine(ApexProtocol.Ping);
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                try { if (string.Equals((port.ReadLine() ?? string.Empty).Trim(), ApexProtocol.Pong, StringComparison.Ordinal)) return true; }
                catch (TimeoutException) { }
            }
            return false;
        }
    }

    /// <summary>
    /// Success is set only by Found and PortInUse only by InUse. Failed and NotFound leave both
    /// flags false and differ in their Error text.
    /// </summary>
    public sealed class DiscoveryResult : IDisposable
    {
        private ISerialConnection _connection;

        private DiscoveryResult() { }
        public bool Success { get; private set; }
        public bool PortInUse { get; private set; }
        public string PortName { get; private set; }
        public string Error { get; private set; }
        public bool HasOpenConnection => _connection != null && _connection.IsOpen;
        /// <summary>
        /// Clearing the field hands ownership over, so a later Dispose of the result does not
        /// retire the taken connection; a second call returns null.
        /// </summary>
        internal ISerialConnection TakeConnection()
        {
            var result = _connection;
            _connection = null;
            return result;
        }
        public void Dispose()
        {
            var connection = _connection;
            _connection = null;
            SerialConnectionRetirement.Retire(connection, null, "Unused discovery result");
        }
        public static DiscoveryResult Found(string port, ISerialConnection connection) { return new DiscoveryResult { Success = true, PortName = port, _connection = connection }; }
        public static DiscoveryResult InUse(string port, string error) { return new DiscoveryResult { PortInUse = true, PortName = port, Error = error }; }
        public static DiscoveryResult Failed(string port, string error) { return new DiscoveryResult { PortName = port, Error = error }; }
        public static DiscoveryResult NotFound(string port = null) { return new DiscoveryResult { PortName = port, Error = "APEX Start Light not found." }; }
    }
}
