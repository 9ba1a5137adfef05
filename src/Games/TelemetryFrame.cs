/*
 * Mutable per-tick telemetry values passed to adapters. An adapter may change IsInPitLane and
 * PitLimiterOn before pit state is evaluated. The adapter's blue and black timing runs on
 * TimestampUtc, not on the wall clock.
 */
using System;

namespace APEX.Motorsport.StartLight.SimHub.Games
{
    public sealed class TelemetryFrame
    {
        public DateTime TimestampUtc { get; set; }
        public bool GameRunning { get; set; }
        public bool TelemetryActive { get; set; }
        public string GameName { get; set; }
        public string SessionName { get; set; }
        public string FlagName { get; set; }
        public double SpeedKmh { get; set; }
        public int CurrentLap { get; set; }
        public int CurrentSectorIndex { get; set; }
        public bool IsInPit { get; set; }
        public bool IsInPitLane { get; set; }
        public bool PitLimiterOn { get; set; }
        public bool PitLimiterAvailable { get; set; }
        public bool ReplayMode { get; set; }
        public bool FlagGreen { get; set; }
        public bool FlagYellow { get; set; }
        public bool FlagBlue { get; set; }
        public bool FlagRed { get; set; }
        public bool FlagWhite { get; set; }
        public bool FlagCheckered { get; set; }
        public bool FlagBlack { get; set; }
        public bool FlagOrange { get; set; }
    }
}
