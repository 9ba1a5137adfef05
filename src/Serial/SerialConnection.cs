/*
 * Abstractions over a line-based serial link. A factory lists port names and creates connections
 * with a baud rate and read and write timeouts in milliseconds. Callers then open a connection and
 * write and read one line at a time.
 */
using System;
using System.IO.Ports;
using Microsoft.Win32;

namespace APEX.Motorsport.StartLight.SimHub.Serial
{
    public interface ISerialConnection : IDisposable
    {
        string PortName { get; }
        bool IsOpen { get; }
        void Open();
        void Close();
        void WriteLine(string line);
        string ReadLine();
    }

    public interface ISerialConnectionFactory
    {
        string[] GetPortNames();
        ISerialConnection Create(string portName, int baudRate, int readTimeoutMs, int writeTimeoutMs);
    }

    interface ICdcSessionRecovery
    {
        void RecoverCdcSession();
    }

    interface IApexUsbPortProvider
    {
        bool IsApexUsbPort(string portName);
    }
}
