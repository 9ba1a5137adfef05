using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Settings;
using Xunit;

namespace APEX.Motorsport.StartLight.SimHub.Tests
{
    /// <summary>What the settings panel's buttons call, with the light's stand-in on the wire.</summary>
    public class PanelTests
    {
        private const string SessionFlags = "DataCorePlugin.GameRawData.Telemetry.SessionFlags";

        [Fact]
        public void EveryEffectTestButtonNamesADisplayState()
        {
            // Button elements are in the WPF presentation namespace, so the query must be
            // qualified with it. Only buttons wired to EffectTest_Click are collected.
            var ns = XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            var tags = XDocument.Load(Repo.File("src/UI/SettingsControl.xaml")).Descendants(ns + "Button")
                .Where(b => (string)b.Attribute("Click") == "EffectTest_Click").Select(b => (string)b.Attribute("Tag")).ToList();
            // 32 is the exact number of effect-test buttons, so adding or removing one means
            // changing this count.
            Assert.Equal(32, tags.Count);
            foreach (var tag in tags)
            {
                ApexDisplayState state;
                Assert.True(Enum.TryParse(tag, out state), tag + " is not an ApexDisplayState");
            }
        }

        [Fact]
        public void EffectTestHoldsLiveOutputUntilStoppedOrTimedOut()
        {
            using (var light = new Light())
            using (var host = new Host(new PluginSettings { TestModeTimeoutSeconds = 3 }))
            {
                light.WaitFor("APEX:OFF");
                host.Game("IRacing");
                host.Pump();
                host.Plugin.BeginTest(ApexDisplayState.Penalty);
                light.WaitFor("APEX:PENALTY");
                // The yellow is set while the Penalty test is running. Half a second later the
                // state must still read the test effect, and no YELLOW may have reached the light.
                host[SessionFlags] = 0x08L;
                Thread.Sleep(500);
                Assert.Equal("TEST: Penalty", host.State);
                Assert.DoesNotContain("APEX:YELLOW", light.Lines);
                // StopTest must restore live output at once, so the pending yellow is sent and
                // becomes the state.
                host.Plugin.StopTest();
                light.WaitFor("APEX:YELLOW");
                Assert.Equal("LocalYellow", host.State);

                // The second test is left to expire. With TestModeTimeoutSeconds = 3, YELLOW must
                // return between 2.7 and 4.5 seconds after BLUE.
                int from = light.Count;
                host.Plugin.BeginTest(ApexDisplayState.Blue);
                int blue = light.WaitFor("APEX:BLUE", from: from);
                int back = light.WaitFor("APEX:YELLOW", 6, blue);
                Assert.InRange((light.TimeOf(back) - light.TimeOf(blue)).TotalSeconds, 2.7, 4.5);
            }
        }

        [Fact]
        public void FullStartTestPlaysEveryStageInOrder()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                light.WaitFor("APEX:OFF");
                int from = light.Count;
                // The lines that follow from must be START:0 through START:5 and then GO, in order
                // and with nothing between them. GO must come 4.8 to 6 seconds after START:0.
                host.Plugin.PlayFullStartTestAsync(CancellationToken.None).Wait();
                int go = light.WaitFor("APEX:START:GO", 2, from);
                Assert.Equal(new[] { "APEX:START:0", "APEX:START:1", "APEX:START:2", "APEX:START:3", "APEX:START:4", "APEX:START:5", "APEX:START:GO" }, light.Lines.Skip(from).Take(go - from + 1));
                Assert.InRange((light.TimeOf(go) - light.TimeOf(from)).TotalSeconds, 4.8, 6);
            }
        }

        [Fact]
        public void DeveloperCommandIsSentOnlyWhenValid()
        {
            using (var light = new Light())
            using (var host = new Host())
            {
                light.WaitFor("APEX:OFF");
                int from = light.Count;
                // A lowercase command is rejected with ArgumentException. Because SELFTEST_2 is
                // then found exactly at index from, the rejected command put nothing on the wire.
                var error = Assert.Throws<ArgumentException>(() => host.Plugin.SendDeveloperCommand("apex:red"));
                Assert.StartsWith("Only uppercase APEX: commands", error.Message);
                host.Plugin.SendDeveloperCommand("APEX:SELFTEST_2");
                Assert.Equal(from, light.WaitFor("APEX:SELFTEST_2", from: from));
            }
        }
    }
}
