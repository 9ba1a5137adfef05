/*
 * Wraps System.IO.Ports.SerialPort as the program's serial connection, supplies connections
 * through a factory, and retires them on background tasks. Ports open at 8N1 with no flow control,
 * DTR on, ASCII encoding and "\n" line endings, and RTS is asserted only for ports listed under
 * one fixed USB registry key. Retirement cancels pending I/O on the native handle first, so a
 * thread blocked in ReadLine returns before the port is closed and disposed.
 */
using APEX.Motorsport.StartLight.SimHub.Diagnostics;
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace APEX.Motorsport.StartLight.SimHub.Serial
{
    internal static class SerialConnectionRetirement
    {
        // Close and dispose run on a background task so the caller is not
        // blocked; the connection is disposed only after Close has returned.
        public static Task Retire(ISerialConnection connection, IPluginLogger logger, string context)
        {
            if (connection == null) return Task.CompletedTask;
            return Task.Run(() =>
            {
                // Only the SerialPort wrapper gets the I/O cancel; other implementations are
                // closed directly.
                SystemSerialConnection realConnection = connection as SystemSerialConnection;
                if (realConnection != null) realConnection.CancelPendingIo();
                try { if (connection.IsOpen) connection.Close(); }
                catch (Exception ex) { logger?.Warning((context ?? "Serial connection") + " close failed: " + ex.Message); }
                try { connection.Dispose(); }
                catch (Exception ex) { logger?.Warning((context ?? "Serial connection") + " dispose failed: " + ex.Message); }
            });
        }
    }
    internal sealed class SystemSerialConnection : ISerialConnection, ICdcSessionRecovery
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIoEx(SafeFileHandle handle, IntPtr overlapped);
        private readonly SerialPort _port;

        public SystemSerialConnection(string portName, int baudRate, int readTimeoutMs, int writeTimeoutMs, bool assertRts = false)
        { _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { DtrEnable = true, RtsEnable = assertRts, Handshake = Handshake.None, NewLine = "\n", ReadTimeout = readTimeoutMs, WriteTimeout = writeTimeoutMs, Encoding = System.Text.Encoding.ASCII }; }
        public string PortName { get { return _port.PortName; } }
        public bool IsOpen { get { return _port.IsOpen; } }
        internal bool DtrEnabled { get { return _port.DtrEnable; } }
        internal bool RtsEnabled { get { return _port.RtsEnable; } }
        internal Handshake FlowControl { get { return _port.Handshake; } }
        public void Open() { _port.Open(); }
        public void Close() { _port.Close(); }
        /// <summary>
        /// Appends "\n" itself, matching the NewLine setting used by ReadLine.
        /// </summary>
        public void WriteLine(string line) { _port.Write(line + "\n"); }
        /// <summary>
        /// Throws TimeoutException once ReadTimeout passes without a full line.
        /// </summary>
        public string ReadLine() { return _port.ReadLine(); }
        public void Dispose() { _port.Dispose(); }

        // Discards pending buffers and pulses DTR to restart the device's
        // serial session without closing the port.
        public void RecoverCdcSession()
        {
            if (!_port.IsOpen) throw new InvalidOperationException("Serial port is not open.");
            // Discard errors are ignored so the DTR pulse still happens.
            try { _port.DiscardInBuffer(); } catch (System.IO.IOException) { }
            try { _port.DiscardOutBuffer(); } catch (System.IO.IOException) { }
            _port.DtrEnable = false;
            // DTR is held low for 80 ms, then the device gets 160 ms before input received during
            // the restart is discarded.
            Thread.Sleep(80);
            _port.DtrEnable = true;
            Thread.Sleep(160);
            try { _port.DiscardInBuffer(); } catch (System.IO.IOException) { }
        }

        internal void CancelPendingIo()
        {
            // A blocked SerialPort.ReadLine cannot be interrupted cooperatively;
            // CancelIoEx unblocks it promptly without closing the same handle
            // from a second thread.
            if (!_port.IsOpen) return;
            try
            {
                System.IO.Stream stream = _port.BaseStream;
                // The stream's SafeFileHandle is looked up by reflection, public or not; if there
                // is no such property nothing is cancelled.
                var handleProperty = stream.GetType().GetProperty("SafeFileHandle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                SafeFileHandle handle = handleProperty?.GetValue(stream, null) as SafeFileHandle;
                if (handle != null && !handle.IsInvalid && !handle.IsClosed) CancelIoEx(handle, IntPtr.Zero);
            }
            catch { }
        }
    }

    /// <summary>
    /// Creates connections that assert RTS only when IsApexUsbPort matches the port.
    /// </summary>
    public sealed class SystemSerialConnectionFactory : ISerialConnectionFactory, IApexUsbPortProvider
    { public string[] GetPortNames() { return SerialPort.GetPortNames(); } public ISerialConnection Create(string portName, int baudRate, int readTimeoutMs, int writeTimeoutMs) { return new SystemSerialConnection(portName, baudRate, readTimeoutMs, writeTimeoutMs, IsApexUsbPort(portName)); }
        public bool IsApexUsbPort(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName)) return false;
            try
            {
                // Each instance subkey's "Device Parameters" PortName is compared
                // case-insensitively with the requested port.
                using (Microsoft.Win32.RegistryKey parent = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_303A&PID_1001&MI_00"))
                {
                    if (parent == null) return false;
                    foreach (string child in parent.GetSubKeyNames())
                    using (Microsoft.Win32.RegistryKey parameters = parent.OpenSubKey(child + @"\Device Parameters"))
                        if (string.Equals(parameters?.GetValue("PortName") as string, portName, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception) { }
            // A blank name, a missing key, no match or any registry error all give false.
            return false;
        }
    }
}
