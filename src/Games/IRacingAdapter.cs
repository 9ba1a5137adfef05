/*
 * Adapts one sim's telemetry into race snapshots. Update reads the raw SessionFlags bitfield
 * through the configured property name and maps its bits to start and flag signals. When that
 * property is unavailable it falls back to the normalized frame flags. Blue is then debounced and
 * suppressed after start phase changes, black is limited to a five-second display window per
 * rising edge, and spotter, pit and rain signals are added from further properties. Timing state
 * lives in instance fields, and Reset clears it.
 */
using System;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Settings;

namespace APEX.Motorsport.StartLight.SimHub.Games
{
    public sealed class IRacingAdapter : GameAdapterBase
    {
        /// <summary>
        /// Black stays visible for 5 s after it first appears. Blue is ignored for 8 s after each
        /// start phase change, and must then stay set for 2.5 s before it shows.
        /// </summary>
        private static readonly TimeSpan BlackDisplayDuration = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan PostStartBlueSuppression = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan BlueActivationDelay = TimeSpan.FromMilliseconds(2500);

        private bool _blackSourceWasActive;
        private DateTime _blackVisibleUntilUtc;
        private ApexStartSignal _lastNativeStartSignal;
        private DateTime _blueSuppressedUntilUtc;
        private bool _blueSourceWasActive;
        private DateTime _blueCandidateSinceUtc;

        [Flags]
        private enum SessionFlags : uint
        {
            Checkered = 0x00000001,
            White = 0x00000002,
            Green = 0x00000004,
            Yellow = 0x00000008,
            Red = 0x00000010,
            Blue = 0x00000020,
            Debris = 0x00000040,
            YellowWaving = 0x00000100,
            OneLapToGreen = 0x00000200,
            Caution = 0x00004000,
            CautionWaving = 0x00008000,
            Black = 0x00010000,
            Disqualify = 0x00020000,
            Servicible = 0x00040000,
            Furled = 0x00080000,
            Repair = 0x00100000,
            StartHidden = 0x10000000,
            StartReady = 0x20000000,
            StartSet = 0x40000000,
            StartGo = 0x80000000
        }

        public override string Id => "iracing";
        public override string DisplayName => "iRacing";
        public override GameCapabilities Capabilities { get; } = new GameCapabilities { GameName = "iRacing", NativeStartSync = true, BasicFlags = true, Spotter = true, PitIntegration = true, Rain = true, Debris = true, OneLapToGreen = true, Notes = "Native start/extended flags use the configured iRacing SessionFlags raw property." };
        public override bool Supports(string name) => string.Equals(name, "IRacing", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "iRacing", StringComparison.OrdinalIgnoreCase);

        public override ApexRaceSnapshot Update(TelemetryFrame frame, IPropertyReader properties, PluginSettings settings)
        {
            var result = Create(frame);
            var bindings = settings.ExtendedProperties;
            var blueSourceActive = false;
            long flagsRaw;
            // In this branch the normalized frame flags are not added; only the raw bitfield is
            // mapped.
            if (properties.TryGetInt64(bindings.IRacingSessionFlags, out flagsRaw))
            {
                // unchecked keeps the low 32 bits, so the StartGo bit survives the conversion from
                // long.
                var flags = (SessionFlags)unchecked((uint)flagsRaw);
                var nativeStart = MapStart(flags);
                TrackNativeStart(nativeStart, frame.TimestampUtc);
                MapFlags(flags, frame.SessionName, settings, result);
                // MapFlags never adds Blue; only ApplyBlueDebounce does. During the post-start
                // window blue counts as absent, which also restarts its debounce.
                blueSourceActive = frame.TimestampUtc >= _blueSuppressedUntilUtc && (flags & SessionFlags.Blue) != 0;
                // With start sync on, the native phase is shifted one step: Set shows as Ready, Go
                // as Go, Hidden as Hidden, and native Ready as None.
                if (settings.StartSync) result.StartSignal = MapTimedStart(nativeStart);
            }
            else
            {
                // Fallback path: blue from the normalized flags is stripped so it must pass the
                // same debounce. No post-start suppression applies here.
                AddNormalizedFlags(frame, settings, result);
                blueSourceActive = result.Has(ApexRaceSignal.Blue);
                result.Signals &= ~ApexRaceSignal.Blue;
            }
            ApplyBlueDebounce(frame.TimestampUtc, blueSourceActive, result);
            // This runs after both flag sources, so black from either path is windowed.
            ApplyBlackDisplayWindow(frame.TimestampUtc, result);
            long spotterRaw;
            if (settings.Spotter && properties.TryGetInt64(bindings.IRacingCarLeftRight, out spotterRaw))
            {
                // Raw codes 2 or 5 set left, 3 or 6 set right, and 4 sets both. Any other value
                // adds nothing.
                if (spotterRaw == 2 || spotterRaw == 5) result.Signals |= ApexRaceSignal.SpotterLeft;
                else if (spotterRaw == 3 || spotterRaw == 6) result.Signals |= ApexRaceSignal.SpotterRight;
                else if (spotterRaw == 4) result.Signals |= ApexRaceSignal.SpotterBoth;
            }

            bool limiterRequired;
            bool limiterRequiredKnown = properties.TryGetBoolean(bindings.IRacingPitLimiterRequired, out limiterRequired);
            bool onPitRoad;
            // The on-pit-road property can set IsInPitLane but never clear it. When readable, the
            // limiter property overrides the frame's own value. Both change the caller's frame
            // before AddPit reads it.
            if (properties.TryGetBoolean(bindings.IRacingOnPitRoad, out onPitRoad) && onPitRoad) frame.IsInPitLane = true;
            bool limiterOn;
            if (properties.TryGetBoolean(bindings.IRacingPitLimiter, out limiterOn)) frame.PitLimiterOn = limiterOn;
            AddPit(frame, settings, result, limiterRequiredKnown, limiterRequired);
            double precipitation;
            // Any precipitation above 0.001 counts as rain.
            if (settings.Rain && properties.TryGetDouble(bindings.IRacingPrecipitation, out precipitation) && precipitation > .001) result.Signals |= ApexRaceSignal.Rain;
            return result;
        }

        /// <summary>
        /// Clears the blue, black and start tracking, so the next frame begins with no window and
        /// no edge history.
        /// </summary>
        public override void Reset()
        {
            _blackSourceWasActive = false;
            _blackVisibleUntilUtc = default(DateTime);
            _lastNativeStartSignal = ApexStartSignal.None;
            _blueSuppressedUntilUtc = default(DateTime);
            _blueSourceWasActive = false;
            _blueCandidateSinceUtc = default(DateTime);
        }

        /// <summary>
        /// Race flags and penalty flags are gated by separate settings. Yellow maps to LocalYellow,
        /// either caution bit maps to FullCourseYellow, and Black or Furled both map to Black.
        /// </summary>
        private static void MapFlags(SessionFlags f, string sessionName, PluginSettings settings, ApexRaceSnapshot result)
        {
            if (settings.RaceFlags)
            {
                if ((f & SessionFlags.Checkered) != 0) result.Signals |= ApexRaceSignal.Checkered;
                if ((f & SessionFlags.White) != 0) result.Signals |= ApexRaceSignal.White;
                if ((f & SessionFlags.Green) != 0) result.Signals |= ApexRaceSignal.Green;
                if ((f & SessionFlags.Yellow) != 0) result.Signals |= ApexRaceSignal.LocalYellow;
                if ((f & SessionFlags.YellowWaving) != 0) result.Signals |= ApexRaceSignal.WavingYellow;
                if ((f & SessionFlags.Caution) != 0 || (f & SessionFlags.CautionWaving) != 0) result.Signals |= ApexRaceSignal.FullCourseYellow;
                if ((f & SessionFlags.Red) != 0) result.Signals |= ApexRaceSignal.Red;
                if ((f & SessionFlags.Debris) != 0) result.Signals |= ApexRaceSignal.Debris;
                // One-lap-to-green is kept only in sessions whose name contains "race", ignoring
                // case.
                if ((f & SessionFlags.OneLapToGreen) != 0 && IsRaceSession(sessionName)) result.Signals |= ApexRaceSignal.OneLapToGreen;
            }
            if (settings.RepairPenaltyAlerts)
            {
                if ((f & (SessionFlags.Black | SessionFlags.Furled)) != 0) result.Signals |= ApexRaceSignal.Black;
                if ((f & SessionFlags.Disqualify) != 0) result.Signals |= ApexRaceSignal.Disqualified;
                if ((f & SessionFlags.Repair) != 0) result.Signals |= ApexRaceSignal.Repair;
            }
        }

        private static bool IsRaceSession(string sessionName)
        {
            return !string.IsNullOrWhiteSpace(sessionName) && sessionName.IndexOf("race", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Acts only when the phase changes. Entering Ready, Set or Go restarts the 8 s blue
        /// suppression, so with Go at t=100 blue is ignored until t=108. Moving to Hidden or None
        /// leaves the window as it is.
        /// </summary>
        private void TrackNativeStart(ApexStartSignal signal, DateTime nowUtc)
        {
            if (signal == _lastNativeStartSignal) return;
            _lastNativeStartSignal = signal;
            if (signal == ApexStartSignal.Ready || signal == ApexStartSignal.Set || signal == ApexStartSignal.Go)
                _blueSuppressedUntilUtc = nowUtc + PostStartBlueSuppression;
        }

        /// <summary>
        /// Example: black appears at t=10 and is shown until t=15, even if it stays set until t=30;
        /// it shows again only after the source clears and rises. If it clears at t=12, it is still
        /// shown until t=15, and then the window is cleared.
        /// </summary>
        private void ApplyBlackDisplayWindow(DateTime nowUtc, ApexRaceSnapshot result)
        {
            bool blackSourceActive = result.Has(ApexRaceSignal.Black);
            result.Signals &= ~ApexRaceSignal.Black;
            if (blackSourceActive && !_blackSourceWasActive) _blackVisibleUntilUtc = nowUtc + BlackDisplayDuration;
            _blackSourceWasActive = blackSourceActive;
            if (nowUtc < _blackVisibleUntilUtc) result.Signals |= ApexRaceSignal.Black;
            if (!blackSourceActive && nowUtc >= _blackVisibleUntilUtc) _blackVisibleUntilUtc = default(DateTime);
        }

        /// <summary>
        /// Any frame without blue restarts the wait, and the first active frame only records the
        /// start time. Example: with blue set at t=0, t=1.0 and t=2.5, Blue is added only at t=2.5.
        /// </summary>
        private void ApplyBlueDebounce(DateTime nowUtc, bool sourceActive, ApexRaceSnapshot result)
        {
            if (!sourceActive)
            {
                _blueSourceWasActive = false;
                _blueCandidateSinceUtc = default(DateTime);
                return;
            }
            if (!_blueSourceWasActive)
            {
                _blueSourceWasActive = true;
                _blueCandidateSinceUtc = nowUtc;
                return;
            }
            if (nowUtc - _blueCandidateSinceUtc >= BlueActivationDelay) result.Signals |= ApexRaceSignal.Blue;
        }

        /// <summary>
        /// When several start bits are set, the latest phase wins, checked in the order Go, Set,
        /// Ready, Hidden.
        /// </summary>
        private static ApexStartSignal MapStart(SessionFlags f)
        {
            if ((f & SessionFlags.StartGo) != 0) return ApexStartSignal.Go;
            if ((f & SessionFlags.StartSet) != 0) return ApexStartSignal.Set;
            if ((f & SessionFlags.StartReady) != 0) return ApexStartSignal.Ready;
            if ((f & SessionFlags.StartHidden) != 0) return ApexStartSignal.Hidden;
            return ApexStartSignal.None;
        }

        private static ApexStartSignal MapTimedStart(ApexStartSignal nativeSignal)
        {
            if (nativeSignal == ApexStartSignal.Set) return ApexStartSignal.Ready;
            if (nativeSignal == ApexStartSignal.Go) return ApexStartSignal.Go;
            if (nativeSignal == ApexStartSignal.Hidden) return ApexStartSignal.Hidden;
            return ApexStartSignal.None;
        }
    }
}
