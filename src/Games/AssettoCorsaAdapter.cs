/*
 * Builds the per-frame race snapshot for Assetto Corsa. Flags come from the shared normalizer and
 * are then refined: disqualification overrides penalty, the penalty time or slow-down text sets
 * Penalty, and practice sessions get a short invalid-lap alert. Pit and rain signals follow, then
 * a start signal from DerivedStartDetector, which infers the start from the car standing on the
 * grid and then moving. The adapter keeps per-lap alert state between frames, and Reset clears it
 * together with the detector.
 */
using System;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Settings;

namespace APEX.Motorsport.StartLight.SimHub.Games
{
    /// <summary>
    /// Moves from candidate (first frame on the grid) to armed (Ready) to completed (Go given
    /// once). Completed stays until Reset, which runs whenever the detector is disabled or the
    /// frame is not a live race.
    /// </summary>
    internal sealed class DerivedStartDetector
    {
        private static readonly TimeSpan GridArmDelay = TimeSpan.FromMilliseconds(400);
        private static readonly TimeSpan MinimumFallbackRedTime = TimeSpan.FromMilliseconds(300);
        private DateTime _candidateSince;
        private DateTime _forcedGoDetectedAt;
        private bool _greenWasActiveAtCandidate;
        private bool _armed;
        private bool _completed;

        public ApexStartSignal Update(TelemetryFrame frame, bool enabled)
        {
            // Any of these conditions fully resets, so returning to a race starts detection over.
            if (!enabled || !frame.GameRunning || frame.ReplayMode || !IsRace(frame.SessionName)) { Reset(); return ApexStartSignal.None; }
            if (_completed) return ApexStartSignal.None;
            // On the grid means lap 1 or earlier, outside the pit and pit lane, and under 1 km/h.
            bool onGrid = frame.CurrentLap <= 1 && !frame.IsInPit && !frame.IsInPitLane && frame.SpeedKmh < 1;
            // Only the first grid frame is recorded. Green's state then is stored so a green
            // already showing does not later count as movement.
            if (_candidateSince == default(DateTime) && onGrid) { _candidateSince = frame.TimestampUtc; _greenWasActiveAtCandidate = frame.FlagGreen; }
            // Movement is over 2 km/h, reaching lap 2, or green turning on after the candidate
            // frame.
            bool move = frame.SpeedKmh > 2 || frame.CurrentLap > 1 || (frame.FlagGreen && !_greenWasActiveAtCandidate);
            if (!_armed)
            {
                // Movement before the 400 ms grid delay arms at once and stamps the time, so Go is
                // held back at least 300 ms.
                if (_candidateSince != default(DateTime) && move) { _armed = true; _forcedGoDetectedAt = frame.TimestampUtc; return ApexStartSignal.Ready; }
                // Leaving the grid without movement drops the candidate, for example when entering
                // the pit.
                if (!onGrid) { _candidateSince = default(DateTime); _greenWasActiveAtCandidate = false; return ApexStartSignal.None; }
                if (frame.TimestampUtc - _candidateSince < GridArmDelay) return ApexStartSignal.None;
                _armed = true; return ApexStartSignal.Ready;
            }
            if (move)
            {
                // Example: forced arm at t = 0 and movement at t = 0.1 s still gives Ready; at t =
                // 0.3 s or later it gives Go. A normal arm leaves the stamp at default, so Go is
                // immediate.
                if (_forcedGoDetectedAt != default(DateTime) && frame.TimestampUtc - _forcedGoDetectedAt < MinimumFallbackRedTime) return ApexStartSignal.Ready;
                _completed = true; _armed = false; return ApexStartSignal.Go;
            }
            return ApexStartSignal.Ready;
        }

        public void Reset() { _candidateSince = default(DateTime); _forcedGoDetectedAt = default(DateTime); _greenWasActiveAtCandidate = false; _armed = false; _completed = false; }
        private static bool IsRace(string name) { return !string.IsNullOrEmpty(name) && name.IndexOf("race", StringComparison.OrdinalIgnoreCase) >= 0; }
    }

    public sealed class AssettoCorsaAdapter : GameAdapterBase
    {
        private readonly DerivedStartDetector _start = new DerivedStartDetector();
        private static readonly TimeSpan InvalidLapAlertDuration = TimeSpan.FromSeconds(3);
        /// <summary>
        /// -1 makes the first frame's lap always count as a new lap.
        /// </summary>
        private int _trackedLap = -1;
        private bool _invalidLapAlertRaised;
        private DateTime _invalidLapAlertUntilUtc;
        public override string Id { get { return "ac"; } }
        public override string DisplayName { get { return "Assetto Corsa"; } }
        public override GameCapabilities Capabilities { get; } = new GameCapabilities { GameName = "Assetto Corsa", DerivedStartSync = true, BasicFlags = true, PitIntegration = true, Rain = true, Notes = "Rain requires a user-verified CSP/SimHub property. No native five-light feed." };
        public override bool Supports(string name) { return string.Equals(name, "AssettoCorsa", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "AC", StringComparison.OrdinalIgnoreCase); }
        public override ApexRaceSnapshot Update(TelemetryFrame frame, IPropertyReader properties, PluginSettings settings)
        {
            ApexRaceSnapshot result = Create(frame);
            AddNormalizedFlags(frame, settings, result);
            // Clearing and setting the bit leaves Penalty set whatever the base normalizer did.
            if (settings.RepairPenaltyAlerts && Contains(frame.FlagName ?? string.Empty, "penalty"))
            {
                result.Signals &= ~ApexRaceSignal.Penalty;
                result.Signals |= ApexRaceSignal.Penalty;
            }
            // A flag name like "Disqualified – penalty" ends with only Disqualified of the two,
            // though the next step may add Penalty back.
            if (settings.RepairPenaltyAlerts && Contains(frame.FlagName ?? string.Empty, "disqual"))
            {
                result.Signals &= ~(ApexRaceSignal.Penalty | ApexRaceSignal.Disqualified);
                result.Signals |= ApexRaceSignal.Disqualified;
            }
            if (settings.RepairPenaltyAlerts)
            {
                AddAssettoCorsaPenaltySignals(frame, properties, settings, result);
            }
            // An unreadable requirement counts as unknown, and AddPit then raises no limiter
            // warning.
            bool limiterRequired; bool limiterRequiredKnown = properties.TryGetBoolean(settings.ExtendedProperties.AcPitLimiterRequired, out limiterRequired);
            AddPit(frame, settings, result, limiterRequiredKnown, limiterRequired);
            double rain;
            if (settings.Rain && properties.TryGetDouble(settings.ExtendedProperties.AcRain, out rain) && rain > 0.001) result.Signals |= ApexRaceSignal.Rain;
            // DerivedStartAc is passed as the enabled switch; false resets the detector every
            // frame.
            if (settings.StartSync) result.StartSignal = _start.Update(frame, settings.DerivedStartAc);
            return result;
        }
        public override void Reset() { _start.Reset(); _trackedLap = -1; _invalidLapAlertRaised = false; _invalidLapAlertUntilUtc = default(DateTime); }

        /// <summary>
        /// Penalty comes from a penalty time over 0.01 s or slow-down flag text. In practice
        /// sessions an invalidated lap, or 3 or more tyres outside the track, raises Penalty for 3
        /// s, at most once per lap. Example: first invalidation at t = 12 s keeps Penalty until t =
        /// 15 s.
        /// </summary>
        private void AddAssettoCorsaPenaltySignals(TelemetryFrame frame, IPropertyReader properties, PluginSettings settings, ApexRaceSnapshot result)
        {
            ExtendedPropertyBindings bindings = settings.ExtendedProperties;
            string flag = frame.FlagName ?? string.Empty;
            double penaltyTime;
            if ((TryGetDouble(properties, bindings.AcPenaltyTime, out penaltyTime, "GameRawData.Graphics.penaltyTime", "PenaltyTime") && penaltyTime > 0.01)
                || Contains(flag, "slow down") || Contains(flag, "slowdown"))
            {
                result.Signals &= ~ApexRaceSignal.Penalty;
                result.Signals |= ApexRaceSignal.Penalty;
            }

            if (!IsPracticeSession(frame.SessionName)) return;
            // A new lap re-enables the alert and ends any window still running.
            if (frame.CurrentLap != _trackedLap)
            {
                _trackedLap = frame.CurrentLap;
                _invalidLapAlertRaised = false;
                _invalidLapAlertUntilUtc = default(DateTime);
            }

            bool invalidated;
            bool lapInvalidated = TryGetBoolean(properties, bindings.AcLapInvalidated, out invalidated,
                "DataCorePlugin.GameData.NewData.LapInvalidated", "DataCorePlugin.GameData.LapInvalidated") && invalidated;
            long outsideTyres;
            bool substantiallyOutsideTrack = TryGetInt64(properties, bindings.AcNumberOfTyresOut, out outsideTyres,
                "GameRawData.Physics.numberOfTyresOut") && outsideTyres >= 3;
            if ((lapInvalidated || substantiallyOutsideTrack) && !_invalidLapAlertRaised)
            {
                _invalidLapAlertRaised = true;
                _invalidLapAlertUntilUtc = frame.TimestampUtc + InvalidLapAlertDuration;
            }
            if (frame.TimestampUtc < _invalidLapAlertUntilUtc)
            {
                result.Signals &= ~ApexRaceSignal.Penalty;
                result.Signals |= ApexRaceSignal.Penalty;
            }
        }

        /// <summary>
        /// A case-insensitive substring match on the session name; null counts as no match.
        /// </summary>
        private static bool IsPracticeSession(string sessionName)
        {
            string value = sessionName ?? string.Empty;
            return Contains(value, "practice") || Contains(value, "practise") || Contains(value, "training");
        }

        /// <summary>
        /// The configured path is tried first, then the fallbacks, skipping any equal to it
        /// regardless of case. On failure the out value is 0.
        /// </summary>
        private static bool TryGetDouble(IPropertyReader properties, string configured, out double value, params string[] fallbacks)
        {
            if (properties.TryGetDouble(configured, out value)) return true;
            for (int i = 0; i < fallbacks.Length; i++)
            {
                if (!string.Equals(configured, fallbacks[i], StringComparison.OrdinalIgnoreCase) && properties.TryGetDouble(fallbacks[i], out value)) return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// Same order as TryGetDouble; on failure the out value is false.
        /// </summary>
        private static bool TryGetBoolean(IPropertyReader properties, string configured, out bool value, params string[] fallbacks)
        {
            if (properties.TryGetBoolean(configured, out value)) return true;
            for (int i = 0; i < fallbacks.Length; i++)
            {
                if (!string.Equals(configured, fallbacks[i], StringComparison.OrdinalIgnoreCase) && properties.TryGetBoolean(fallbacks[i], out value)) return true;
            }
            value = false;
            return false;
        }

        /// <summary>
        /// Same order as TryGetDouble; on failure the out value is 0.
        /// </summary>
        private static bool TryGetInt64(IPropertyReader properties, string configured, out long value, params string[] fallbacks)
        {
            if (properties.TryGetInt64(configured, out value)) return true;
            for (int i = 0; i < fallbacks.Length; i++)
            {
                if (!string.Equals(configured, fallbacks[i], StringComparison.OrdinalIgnoreCase) && properties.TryGetInt64(fallbacks[i], out value)) return true;
            }
            value = 0;
            return false;
        }
    }
}
