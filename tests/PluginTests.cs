using System.IO;
using APEX.Motorsport.StartLight.SimHub.Settings;
using Newtonsoft.Json;
using Xunit;

namespace APEX.Motorsport.StartLight.SimHub.Tests
{
    /// <summary>The plug-in as SimHub drives it, without a light: settings, live flags per game, clearing, diagnostics.</summary>
    public class PluginTests
    {
        private const string Session = "DataCorePlugin.GameData.SessionTypeName";
        private const string SessionFlags = "DataCorePlugin.GameRawData.Telemetry.SessionFlags";

        private static PluginSettings Offline()
        {
            // No port is scanned, so each test runs without waiting on serial probes.
            return new PluginSettings { AutoDetect = false };
        }

        [Fact]
        public void OldSettingsAreLoadedPublishedAndSavedUnderTheNewKey()
        {
            // The older settings are handed to Host through older:, and nothing exists yet under
            // ASL_SP_002. They must be loaded and published, and End must write them under the new
            // name with the brightness and manual port unchanged.
            using (var host = new Host(older: new PluginSettings { AutoDetect = false, GlobalBrightness = 77, ManualPort = "COM9" }))
            {
                Assert.Equal(77, host.Plugin.Settings.GlobalBrightness);
                Assert.Equal(77, host["APEX.GlobalBrightness"]);
                Assert.Equal("None", host.State);
                Assert.Equal(false, host["APEX.DeviceConnected"]);
                Assert.Equal("None", host["APEX.CurrentAdapter"]);
                Assert.False(File.Exists(host.SettingsFile("ASL_SP_002")));
                host.End();
                var saved = JsonConvert.DeserializeObject<PluginSettings>(File.ReadAllText(host.SettingsFile("ASL_SP_002")));
                Assert.Equal(77, saved.GlobalBrightness);
                Assert.Equal("COM9", saved.ManualPort);
            }
        }

        [Fact]
        public void NewSettingsWinOverOldAndDefaultsFillTheGap()
        {
            // When both names hold settings, the new one wins, 200 over 10. With neither,
            // GlobalBrightness falls back to 120.
            using (var host = new Host(new PluginSettings { AutoDetect = false, GlobalBrightness = 200 }, new PluginSettings { AutoDetect = false, GlobalBrightness = 10 }))
                Assert.Equal(200, host.Plugin.Settings.GlobalBrightness);
            using (var host = new Host())
                Assert.Equal(120, host.Plugin.Settings.GlobalBrightness);
        }

        [Fact]
        public void IRacingSessionFlagsDriveTheState()
        {
            using (var host = new Host(Offline()))
            {
                host.Game("IRacing");
                host[Session] = "Race";
                // A value of 0x08 alone gives LocalYellow and publishes the iRacing adapter name.
                // Adding 0x10 gives Red, so red outranks yellow when both bits are set.
                host[SessionFlags] = 0x08L;
                host.Frame();
                Assert.Equal("LocalYellow", host.State);
                Assert.Equal("iRacing", host["APEX.CurrentAdapter"]);
                host[SessionFlags] = 0x10L | 0x08L;
                host.Frame();
                Assert.Equal("Red", host.State);
            }
        }

        [Fact]
        public void AccGlobalYellowIsFullCourseAndSectorYellowFollowsTheCurrentSector()
        {
            using (var host = new Host(Offline()))
            {
                host.Game("AssettoCorsaCompetizione");
                // Flag_Yellow together with globalYellow gives FullCourseYellow. With only
                // globalYellow1 set and CurrentSectorIndex 0, the yellow is taken to be in the
                // car's own sector and gives LocalYellow.
                host["DataCorePlugin.GameData.Flag_Yellow"] = true;
                host["DataCorePlugin.GameRawData.Graphics.globalYellow"] = true;
                host.Frame();
                Assert.Equal("FullCourseYellow", host.State);

                host["DataCorePlugin.GameRawData.Graphics.globalYellow"] = false;
                host["DataCorePlugin.GameRawData.Graphics.globalYellow1"] = true;
                host["DataCorePlugin.GameRawData.Graphics.globalYellow2"] = false;
                host["DataCorePlugin.GameRawData.Graphics.globalYellow3"] = false;
                host["DataCorePlugin.GameData.CurrentSectorIndex"] = 0L;
                host.Frame();
                Assert.Equal("LocalYellow", host.State);
                // A yellow in another sector clears the normalized yellow once all sectors are known.
                host["DataCorePlugin.GameData.CurrentSectorIndex"] = 1L;
                host.Frame();
                Assert.Equal("None", host.State);
            }
        }

        [Fact]
        public void AccPenaltyCodesGivePenaltyOrDisqualified()
        {
            using (var host = new Host(Offline()))
            {
                // The game name ACC is handled as well as AssettoCorsaCompetizione. With
                // Flag_Black set, penalty code 1 gives Penalty and code 5 gives Disqualified.
                host.Game("ACC");
                host["DataCorePlugin.GameData.Flag_Black"] = true;
                host["DataCorePlugin.GameRawData.Graphics.penalty"] = 1L;
                host.Frame();
                Assert.Equal("Penalty", host.State);
                host["DataCorePlugin.GameRawData.Graphics.penalty"] = 5L;
                host.Frame();
                Assert.Equal("Disqualified", host.State);
            }
        }

        [Fact]
        public void AssettoCorsaPenaltyFlagNameGivesPenalty()
        {
            using (var host = new Host(Offline()))
            {
                host.Game("AssettoCorsa");
                // The penalty is recognised from the flag's name text alone, with no penalty code
                // set.
                host["DataCorePlugin.GameData.Flag_Name"] = "Drive Through Penalty";
                host.Frame();
                Assert.Equal("Penalty", host.State);
                Assert.Equal("Assetto Corsa", host["APEX.CurrentAdapter"]);
            }
        }

        [Fact]
        public void AssettoCorsaPracticeInvalidLapAlertsForThreeSeconds()
        {
            using (var host = new Host(Offline()))
            {
                host.Game("AssettoCorsa");
                host[Session] = "Practice";
                // Four tyres out in practice raises Penalty. Frames keep being pushed after the
                // tyres return, and None must arrive 2.9 to 4 seconds after the raise, so the
                // alert is held for about three seconds.
                host["DataCorePlugin.GameRawData.Physics.numberOfTyresOut"] = 4L;
                host.Frame();
                var raised = System.DateTime.UtcNow;
                Assert.Equal("Penalty", host.State);
                host["DataCorePlugin.GameRawData.Physics.numberOfTyresOut"] = 0L;
                Assert.True(Wait.Until(() => { host.Frame(); return host.State == "None"; }, 5));
                Assert.InRange((System.DateTime.UtcNow - raised).TotalSeconds, 2.9, 4);
            }
        }

        [Fact]
        public void UnsupportedOrStoppedGameClearsTheState()
        {
            using (var host = new Host(Offline()))
            {
                host.Game("IRacing");
                host[SessionFlags] = 0x08L;
                host.Frame();
                Assert.Equal("LocalYellow", host.State);
                // Stopping the game clears the state even though the flags are unchanged.
                // Restarting it brings LocalYellow back from the same flags.
                host.Game("IRacing", false);
                host.Frame();
                Assert.Equal("None", host.State);

                host.Game("IRacing");
                host.Frame();
                Assert.Equal("LocalYellow", host.State);
                // With rFactor2 the adapter reads None and CurrentCapabilities is null, so the
                // state clears as well.
                host.Game("rFactor2");
                host.Frame();
                Assert.Equal("None", host.State);
                Assert.Equal("None", host["APEX.CurrentAdapter"]);
                Assert.Null(host.Plugin.CurrentCapabilities);
            }
        }

        [Fact]
        public void DiagnosticsHoldAccLinesOnlyForAcc()
        {
            using (var host = new Host(Offline()))
            {
                host.Game("AssettoCorsaCompetizione");
                // The ACC lines show the raw value that was set. A property that was never set
                // reads as unavailable. The ACC adapter also reports DerivedStartSync.
                host["DataCorePlugin.GameRawData.Graphics.NormalizedCarPosition"] = 0.42;
                host.Frame();
                var acc = host.Plugin.GetDiagnosticsText();
                Assert.Contains("ACC position raw: 0.42", acc);
                Assert.Contains("ACC global red raw: unavailable", acc);
                Assert.Contains("Adapter: Assetto Corsa Competizione", acc);
                Assert.True(host.Plugin.CurrentCapabilities.DerivedStartSync);

                // After switching to IRacing, the ACC lines must disappear, while the game name is
                // still reported.
                host.Game("IRacing");
                host.Frame();
                var iracing = host.Plugin.GetDiagnosticsText();
                Assert.DoesNotContain("ACC position raw", iracing);
                Assert.Contains("Game: IRacing", iracing);
            }
        }
    }
}
