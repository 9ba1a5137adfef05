using System;
using System.IO;
using System.Threading;
using APEX.Motorsport.StartLight.SimHub.Settings;
using Newtonsoft.Json;
using Xunit;

namespace APEX.Motorsport.StartLight.SimHub.Tests
{
    /// <summary>The plug-in and the light's stand-in on a pseudo-terminal: finding, keeping and driving the link.</summary>
    public class DeviceTests
    {
        private const string SessionFlags = "DataCorePlugin.GameRawData.Telemetry.SessionFlags";

        [Fact]
        public void AutoDetectFindsTheLightAndEndSavesItsPortAndSendsOff()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                int brightness = light.WaitFor("APEX:BRIGHTNESS:120");
                Assert.Equal(brightness + 1, light.WaitFor("APEX:OFF", from: brightness));
                Assert.True(Wait.Until(() => Equals(host["APEX.DeviceConnected"], true), 3));
                Assert.Equal("/dev/ttyACM0", host["APEX.DevicePort"]);
                Assert.Contains("/dev/ttyACM0", host.Plugin.GetAvailablePorts());
                Assert.True(host.Plugin.TestConnectionAsync(CancellationToken.None).Result);

                int before = light.Count;
                host.End();
                light.WaitFor("APEX:OFF", from: before);
                var saved = JsonConvert.DeserializeObject<PluginSettings>(File.ReadAllText(host.SettingsFile("ASL_SP_002")));
                Assert.Equal("/dev/ttyACM0", saved.LastSuccessfulPort);
            }
        }

        [Fact]
        public void ManualPortIsUsedWhenAutoDetectIsOff()
        {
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
        public void SilentLightIsDroppedCountedAndReconnectedWhileDisconnectStaysOff()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                var transport = host.Plugin.Transport;
                Assert.True(Wait.Until(() => transport.IsConnected, 5));
                light.Signal("STOP");
                Assert.True(Wait.Until(() => !transport.IsConnected, 8));
                Assert.Equal(1, transport.ReconnectCount);
                Assert.NotEqual(string.Empty, transport.LastError);
                Assert.Contains("Reconnects: 1", host.Plugin.GetDiagnosticsText());
                light.Signal("CONT");
                Assert.True(Wait.Until(() => transport.IsConnected, 10));

                int before = light.Count;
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
                host.Plugin.Settings.GlobalBrightness = 50;
                light.WaitFor("APEX:BRIGHTNESS:50");
                Assert.Equal(50, host["APEX.GlobalBrightness"]);
            }
        }
    }
}
