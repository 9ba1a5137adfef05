using System;
using System.IO;
using System.Linq;
using System.Threading;
using APEX.Motorsport.StartLight.SimHub.Serial;
using APEX.Motorsport.StartLight.SimHub.Settings;
using Newtonsoft.Json;
using Xunit;

namespace APEX.Motorsport.StartLight.SimHub.Tests
{
    /// <summary>The plug-in and the light's stand-in on a pseudo-terminal: finding, keeping and driving the link.</summary>
    public class DeviceTests
    {
        /// <summary>
        /// The game property in which the tests set session flags. With the game set to IRacing, a
        /// value of 0x08 makes the light receive YELLOW.
        /// </summary>
        private const string SessionFlags = "DataCorePlugin.GameRawData.Telemetry.SessionFlags";

        [Fact]
        public void AutoDetectFindsTheLightAndEndSavesItsPortAndSendsOff()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                // Brightness is the first command waited for. OFF must sit at index brightness +
                // 1, which proves that nothing was sent between the two.
                int brightness = light.WaitFor("APEX:BRIGHTNESS:120");
                Assert.Equal(brightness + 1, light.WaitFor("APEX:OFF", from: brightness));
                // The connected flag is polled with Wait.Until rather than read once, because it
                // may turn true only after the two commands above.
                Assert.True(Wait.Until(() => Equals(host["APEX.DeviceConnected"], true), 3));
                // The default Light takes /dev/ttyACM0, so auto-detect must publish that port and
                // also list it among the available ports.
                Assert.Equal("/dev/ttyACM0", host["APEX.DevicePort"]);
                Assert.Contains("/dev/ttyACM0", host.Plugin.GetAvailablePorts());
                Assert.True(host.Plugin.TestConnectionAsync(CancellationToken.None).Result);

                // The count taken before End separates the OFF that End sends from the OFF sent at
                // connect.
                int before = light.Count;
                host.End();
                light.WaitFor("APEX:OFF", from: before);
                // End saves the settings under the name ASL_SP_002. LastSuccessfulPort there must
                // hold the port that was detected.
                var saved = JsonConvert.DeserializeObject<PluginSettings>(File.ReadAllText(host.SettingsFile("ASL_SP_002")));
                Assert.Equal("/dev/ttyACM0", saved.LastSuccessfulPort);
            }
        }

        [Fact]
        public void ManualPortIsUsedWhenAutoDetectIsOff()
        {
            // A second light is made at the default port. Its empty Lines prove that no probe was
            // written to it while AutoDetect is false.
            var path = "/dev/ttyApexManual";
            using (var detectable = new Light())
            using (var light = new Light(path))
            using (var host = new Host(new PluginSettings { AutoDetect = false, ManualPort = path }))
            {
                light.WaitFor("APEX:BRIGHTNESS:120");
                Assert.Equal(path, host["APEX.DevicePort"]);
                Assert.Empty(detectable.Lines);
            }
        }

        [Fact]
        public void AutoDetectTriesTheLastPortFirst()
        {
            // The default ACM0 light also exists, but with LastSuccessfulPort set to ACM1, ACM0
            // must receive nothing before ACM1 is accepted.
            using (var first = new Light())
            using (var last = new Light("/dev/ttyACM1"))
            using (var host = new Host(new PluginSettings { LastSuccessfulPort = "/dev/ttyACM1" }))
            {
                last.WaitFor("APEX:BRIGHTNESS:120");
                Assert.Equal("/dev/ttyACM1", host["APEX.DevicePort"]);
                Assert.Empty(first.Lines);
            }
        }

        [Fact]
        public void AutoDetectMovesPastAPortWhoseWriteTimesOut()
        {
            // The factory lists the stalled port after the machine's real ports, and its name is
            // also passed to FindAsync. Success on /dev/ttyACM0 shows that the timeout on the
            // stalled port did not end the search.
            using (var light = new Light())
            using (var result = new ApexDeviceDiscovery(new StalledPortFactory()).FindAsync(null, true, StalledPortFactory.Name, CancellationToken.None).Result)
            {
                Assert.True(result.Success);
                Assert.Equal("/dev/ttyACM0", result.PortName);
            }
        }

        /// <summary>The machine's ports, and one more whose writes time out, as a device that stopped reading.</summary>
        private sealed class StalledPortFactory : ISerialConnectionFactory, ISerialConnection
        {
            public const string Name = "/dev/ttyStalled";
            private readonly SystemSerialConnectionFactory _ports = new SystemSerialConnectionFactory();
            public string[] GetPortNames() { return _ports.GetPortNames().Concat(new[] { Name }).ToArray(); }
            public ISerialConnection Create(string portName, int baudRate, int readTimeoutMs, int writeTimeoutMs) { return portName == Name ? this : _ports.Create(portName, baudRate, readTimeoutMs, writeTimeoutMs); }
            public string PortName { get { return Name; } }
            public bool IsOpen { get; private set; }
            /// <summary>
            /// Open and Close only flip IsOpen, so closing or disposing this port after the failed
            /// write needs no device.
            /// </summary>
            public void Open() { IsOpen = true; }
            public void Close() { IsOpen = false; }
            public void WriteLine(string line) { throw new TimeoutException("The write timed out."); }
            public string ReadLine() { throw new TimeoutException(); }
            public void Dispose() { Close(); }
        }

        [Fact]
        public void SilentLightIsDroppedCountedAndReconnectedWhileDisconnectStaysOff()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                // The test reads the transport itself, so it can check the reconnect count and
                // last error and not only the published flag.
                var transport = host.Plugin.Transport;
                Assert.True(Wait.Until(() => transport.IsConnected, 5));
                // After STOP the transport must drop within the wait. The plug-in must count
                // exactly one reconnect, record a non-empty error and report it in the diagnostics
                // text. After CONT the link must come back without any call from the test.
                light.Signal("STOP");
                Assert.True(Wait.Until(() => !transport.IsConnected, 8));
                Assert.Equal(1, transport.ReconnectCount);
                Assert.NotEqual(string.Empty, transport.LastError);
                Assert.Contains("Reconnects: 1", host.Plugin.GetDiagnosticsText());
                light.Signal("CONT");
                Assert.True(Wait.Until(() => transport.IsConnected, 10));

                int before = light.Count;
                // Disconnect sends OFF, and TestConnectionAsync then fails. The 2.5 s sleep checks
                // that, unlike after the drop above, no automatic reconnect follows until Connect
                // is called.
                host.Plugin.Disconnect();
                light.WaitFor("APEX:OFF", from: before);
                Assert.True(Wait.Until(() => !transport.IsConnected, 3));
                Assert.False(host.Plugin.TestConnectionAsync(CancellationToken.None).Result);
                Thread.Sleep(2500);
                Assert.False(transport.IsConnected);
                host.Plugin.Connect();
                Assert.True(Wait.Until(() => transport.IsConnected, 5));
            }
        }

        [Fact]
        public void LiveFlagAndBrightnessChangeReachTheLight()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                light.WaitFor("APEX:OFF");
                host.Game("IRacing");
                host[SessionFlags] = 0x08L;
                host.Frame();
                light.WaitFor("APEX:YELLOW");
                // Only the Settings object is changed, with no further call. Both the
                // BRIGHTNESS:50 command and the published APEX.GlobalBrightness are expected to
                // follow.
                host.Plugin.Settings.GlobalBrightness = 50;
                light.WaitFor("APEX:BRIGHTNESS:50");
                Assert.Equal(50, host["APEX.GlobalBrightness"]);
            }
        }
    }
}
