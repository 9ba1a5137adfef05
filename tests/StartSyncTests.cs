using System;
using System.IO;
using System.Linq;
using System.Threading;
using APEX.Motorsport.StartLight.SimHub.Settings;
using Xunit;

namespace APEX.Motorsport.StartLight.SimHub.Tests
{
    /// <summary>Start sync per game through the plug-in over real time, and the plug-in's log.</summary>
    public class StartSyncTests
    {
        private const string Session = "DataCorePlugin.GameData.SessionTypeName";
        private const string SessionFlags = "DataCorePlugin.GameRawData.Telemetry.SessionFlags";
        private const long Hidden = 0x10000000L, Set = 0x40000000L, Go = 0x80000000L, Yellow = 0x08L, Red = 0x10L;

        private static double Seconds(Light light, int from, int to) { return (light.TimeOf(to) - light.TimeOf(from)).TotalSeconds; }

        /// <summary>The distinct commands from index from on, each repeat of a frame dropped.</summary>
        private static string[] Commands(Light light, int from)
        {
            var lines = light.Lines.Skip(from).ToList();
            return lines.Where((line, i) => i == 0 || line != lines[i - 1]).ToArray();
        }

        [Fact]
        public void IRacingSetRunsTheLightsAndGoShowsGreenForFiveSeconds()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                light.WaitFor("APEX:OFF");
                host.Game("IRacing");
                host[Session] = "Race";
                host[SessionFlags] = 0L;
                host.Pump();
                host[SessionFlags] = Set;
                int first = light.WaitFor("APEX:START:1");
                int fifth = light.WaitFor("APEX:START:5", 5, first);
                Assert.InRange(Seconds(light, first, fifth), 3.1, 3.6);
                Assert.Equal(new[] { "APEX:START:1", "APEX:START:2", "APEX:START:3", "APEX:START:4", "APEX:START:5" }, Commands(light, first));

                host[SessionFlags] = Go;
                int go = light.WaitFor("APEX:START:GO", 2, fifth);
                int green = light.WaitFor("APEX:GREEN", 2, go);
                int off = light.WaitFor("APEX:OFF", 7, green);
                Assert.InRange(Seconds(light, go, off), 4.8, 5.6);
            }
        }

        [Fact]
        public void HiddenRestoresTheLiveFrameAndACriticalFlagInterrupts()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                light.WaitFor("APEX:OFF");
                host.Game("IRacing");
                host[Session] = "Race";
                host[SessionFlags] = Yellow;
                host.Pump();
                light.WaitFor("APEX:YELLOW");
                host[SessionFlags] = Set | Yellow;
                int first = light.WaitFor("APEX:START:1");
                host[SessionFlags] = Hidden | Yellow;
                int restored = light.WaitFor("APEX:YELLOW", 2, first);
                Thread.Sleep(1000);
                Assert.Equal(new[] { "APEX:START:1", "APEX:YELLOW" }, Commands(light, first));

                host[SessionFlags] = Set;
                int again = light.WaitFor("APEX:START:1", 2, restored);
                host[SessionFlags] = Set | Red;
                light.WaitFor("APEX:RED", 2, again);
                Thread.Sleep(1500);
                Assert.Equal(new[] { "APEX:START:1", "APEX:RED" }, Commands(light, again));
                Assert.Equal("Red", host.State);
            }
        }

        [Fact]
        public void AccRollingStartArmsNearTheLineAndCatchesUpWhenGreenComes()
        {
            using (var light = new Light())
            using (var host = new Host(new PluginSettings { DerivedStartAcc = true }))
            {
                light.WaitFor("APEX:OFF");
                host.Game("AssettoCorsaCompetizione");
                host[Session] = "Race";
                host["DataCorePlugin.GameData.SpeedKmh"] = 150.0;
                host["DataCorePlugin.GameRawData.Track.TrackMeters"] = 5000.0;
                host["DataCorePlugin.GameRawData.Graphics.globalRed"] = true;
                host["DataCorePlugin.GameRawData.Graphics.NormalizedCarPosition"] = 0.90;
                host.Pump();
                foreach (var position in new[] { 0.91, 0.92, 0.93, 0.94, 0.95 })
                {
                    Thread.Sleep(100);
                    host["DataCorePlugin.GameRawData.Graphics.NormalizedCarPosition"] = position;
                }
                Thread.Sleep(300);
                Assert.DoesNotContain("APEX:START:1", light.Lines);
                host["DataCorePlugin.GameRawData.Graphics.NormalizedCarPosition"] = 0.965;
                int first = light.WaitFor("APEX:START:1", 2);
                int second = light.WaitFor("APEX:START:2", 2, first);

                host["DataCorePlugin.GameRawData.Graphics.globalGreen"] = true;
                host["DataCorePlugin.GameRawData.Graphics.globalRed"] = false;
                int third = light.WaitFor("APEX:START:3", 2, second);
                int fifth = light.WaitFor("APEX:START:5", 2, third);
                int go = light.WaitFor("APEX:START:GO", 2, fifth);
                Assert.Equal(new[] { "APEX:START:1", "APEX:START:2", "APEX:START:3", "APEX:START:4", "APEX:START:5", "APEX:START:GO" }, Commands(light, first).Take(6));
                Assert.InRange(Seconds(light, third, fifth), 0.25, 0.5);
                Assert.InRange(Seconds(light, fifth, go), 0.58, 1.0);
            }
        }

        [Fact]
        public void AcStandingStartArmsAfterFourHundredMillisecondsAndGoesWhenTheCarMoves()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                light.WaitFor("APEX:OFF");
                host.Game("AssettoCorsa");
                host[Session] = "Race";
                var onGrid = DateTime.UtcNow;
                host.Pump();
                int first = light.WaitFor("APEX:START:1", 2);
                Assert.InRange((light.TimeOf(first) - onGrid).TotalSeconds, 0.4, 0.8);
                int second = light.WaitFor("APEX:START:2", 2, first);
                Assert.InRange(Seconds(light, first, second), 0.9, 1.3);
                host["DataCorePlugin.GameData.SpeedKmh"] = 20.0;
                int go = light.WaitFor("APEX:START:GO", 2, second);
                Assert.Equal(new[] { "APEX:START:1", "APEX:START:2", "APEX:START:GO" }, Commands(light, first).Take(3));
            }
        }

        [Fact]
        public void PluginLinesReachTheLogFileAndTheDiagnostics()
        {
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "APEX Motorsport", "ASL_SP_002", "Logs", "ASL_SP_002.log");
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            using (var host = new Host(new PluginSettings { AutoDetect = false }))
            {
                host.Game("AssettoCorsa");
                host.Frame();
                Assert.Contains("[INFO] Game adapter selected: Assetto Corsa.", host.Plugin.GetDiagnosticsText());
                Assert.Contains(File.ReadAllLines(log).Skip(before), line => line.EndsWith("[INFO] Game adapter selected: Assetto Corsa."));
            }
        }
    }
}
