/*
 * Base for per-game adapters. Each adapter supplies its identity, capabilities, a game-name match
 * and a per-frame Update. The protected helpers let an adapter create a snapshot from the frame
 * and then OR normalized flag and pit signals into it. Each helper group is gated by its own
 * settings switch.
 */
using System;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Settings;

namespace APEX.Motorsport.StartLight.SimHub.Games
{
    public abstract class GameAdapterBase : IGameAdapter
    {
        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public abstract GameCapabilities Capabilities { get; }
        public abstract bool Supports(string simHubGameName);
        public abstract ApexRaceSnapshot Update(TelemetryFrame frame, IPropertyReader properties, PluginSettings settings);
        public virtual void Reset() { }

        /// <summary>
        /// Null game and session names become empty strings in the snapshot.
        /// </summary>
        protected static ApexRaceSnapshot Create(TelemetryFrame frame)
        {
            return new ApexRaceSnapshot
            {
                GameRunning = frame.GameRunning,
                TelemetryActive = frame.TelemetryActive,
                GameName = frame.GameName ?? string.Empty,
                SessionName = frame.SessionName ?? string.Empty,
                TimestampUtc = frame.TimestampUtc
            };
        }

        protected static void AddNormalizedFlags(TelemetryFrame frame, PluginSettings settings, ApexRaceSnapshot result)
        {
            string flag = frame.FlagName ?? string.Empty;
            // Keep background/live race flags and cockpit alerts as separately controllable features.
            if (settings.RaceFlags)
            {
                if (frame.FlagGreen) result.Signals |= ApexRaceSignal.Green;
                if (frame.FlagYellow) result.Signals |= ApexRaceSignal.LocalYellow;
                if (frame.FlagBlue) result.Signals |= ApexRaceSignal.Blue;
                // Red is judged only from the flag name, not from a boolean on the frame.
                if (IsRedFlagName(flag)) result.Signals |= ApexRaceSignal.Red;
                if (frame.FlagWhite) result.Signals |= ApexRaceSignal.White;
                if (frame.FlagCheckered) result.Signals |= ApexRaceSignal.Checkered;
            }

            if (settings.RepairPenaltyAlerts)
            {
                if (frame.FlagBlack) result.Signals |= ApexRaceSignal.Black;
                // Repair is set either by the orange boolean or by flag text containing "repair"
                // or "orange".
                if (frame.FlagOrange) result.Signals |= ApexRaceSignal.Repair;
                if (Contains(flag, "penalty")) result.Signals |= ApexRaceSignal.Penalty;
                if (Contains(flag, "disqual")) result.Signals |= ApexRaceSignal.Disqualified;
                if (Contains(flag, "repair") || Contains(flag, "orange")) result.Signals |= ApexRaceSignal.Repair;
            }
        }

        protected static void AddPit(TelemetryFrame frame, PluginSettings settings, ApexRaceSnapshot result, bool limiterRequiredKnown, bool limiterRequired)
        {
            if (!settings.PitIntegration) return;
            bool inPit = frame.IsInPitLane || frame.IsInPit;
            if (inPit) result.Signals |= ApexRaceSignal.PitLane;
            if (frame.PitLimiterOn) result.Signals |= ApexRaceSignal.PitLimiter;
            // The warning needs all of these: the warning setting on, the car in the pit, the
            // requirement known and true, and the limiter off.
            if (settings.PitWarning && inPit && limiterRequiredKnown && limiterRequired && !frame.PitLimiterOn) result.Signals |= ApexRaceSignal.PitLimiterWarning;
        }

        protected static bool Contains(string value, string token)
        {
            // Case-insensitive; callers pass a non-null value, such as through ?? string.Empty.
            return value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches an exact "Red" after trimming, or any text containing "red flag". So " red "
        /// matches, while "Covered" does not even though it contains "red".
        /// </summary>
        private static bool IsRedFlagName(string value)
        {
            string normalized = value.Trim();
            return string.Equals(normalized, "Red", StringComparison.OrdinalIgnoreCase) || Contains(normalized, "red flag");
        }
    }
}
