/*
 * Turns per-frame race telemetry into one debounced display state. Adapters fill an
 * ApexRaceSnapshot with a bitmask of ApexRaceSignal flags and a start phase. ApexRaceStateResolver
 * then picks the highest-priority ApexDisplayState from it, latches green for a bounded time on
 * its rising edge, and holds non-urgent changes until they persist for the debounce interval. Each
 * Resolve call returns a StateTransition with the old state, the new state and whether the
 * debounce was bypassed. The resolver keeps state across calls and takes "now" from snapshot
 * timestamps rather than the wall clock, so its time only advances as snapshots do.
 */
using System;

namespace APEX.Motorsport.StartLight.SimHub.Core
{
    /// <summary>
    /// One exclusive state for the display, unlike ApexRaceSignal, which can combine. IsStart
    /// relies on StartArmed through StartGo being the contiguous values 1 to 7.
    /// </summary>
    public enum ApexDisplayState
    {
        None = 0,
        StartArmed = 1,
        StartLight1 = 2,
        StartLight2 = 3,
        StartLight3 = 4,
        StartLight4 = 5,
        StartLight5 = 6,
        StartGo = 7,
        Green = 8,
        LocalYellow = 9,
        WavingYellow = 10,
        DoubleYellow = 11,
        FullCourseYellow = 12,
        SafetyCar = 13,
        VirtualSafetyCar = 14,
        Blue = 15,
        Red = 16,
        White = 17,
        Checkered = 18,
        Black = 19,
        Penalty = 20,
        Repair = 21,
        Disqualified = 22,
        Debris = 23,
        OneLapToGreen = 24,
        PitLane = 25,
        PitLimiter = 26,
        PitLimiterWarning = 27,
        SpotterLeft = 28,
        SpotterRight = 29,
        SpotterBoth = 30,
        Rain = 31
    }

    /// <summary>
    /// Bit flags stored in a long, so several signals from one frame can be OR-ed together. Bits 0
    /// to 23 are used, and the resolver's Select decides which one wins.
    /// </summary>
    [Flags]
    public enum ApexRaceSignal : long
    {
        None = 0,
        Green = 1L << 0,
        LocalYellow = 1L << 1,
        WavingYellow = 1L << 2,
        DoubleYellow = 1L << 3,
        FullCourseYellow = 1L << 4,
        SafetyCar = 1L << 5,
        VirtualSafetyCar = 1L << 6,
        Blue = 1L << 7,
        Red = 1L << 8,
        White = 1L << 9,
        Checkered = 1L << 10,
        Black = 1L << 11,
        Penalty = 1L << 12,
        Repair = 1L << 13,
        Disqualified = 1L << 14,
        Debris = 1L << 15,
        OneLapToGreen = 1L << 16,
        PitLane = 1L << 17,
        PitLimiter = 1L << 18,
        PitLimiterWarning = 1L << 19,
        SpotterLeft = 1L << 20,
        SpotterRight = 1L << 21,
        SpotterBoth = 1L << 22,
        Rain = 1L << 23
    }

    /// <summary>
    /// Start phase reported by the game. Select maps Ready, Set, Go and GoCompleteSequence to start
    /// display states, and lets None and Hidden fall through to the flag checks.
    /// </summary>
    public enum ApexStartSignal
    {
        None = 0,
        Hidden = 1,
        Ready = 2,
        Set = 3,
        Go = 4,
        GoCompleteSequence = 5
    }

    public sealed class ApexRaceSnapshot
    {
        /// <summary>
        /// Shared instance with no signals and empty names. Its timestamp is taken once, when the
        /// type is initialized.
        /// </summary>
        public static readonly ApexRaceSnapshot Empty = new ApexRaceSnapshot();
        public ApexRaceSignal Signals { get; set; }
        public ApexStartSignal StartSignal { get; set; }
        public bool GameRunning { get; set; }
        public bool TelemetryActive { get; set; }
        public string GameName { get; set; } = string.Empty;
        public string SessionName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to construction time. The resolver uses this value, not the clock, as the
        /// current time.
        /// </summary>
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// True when any bit of the given mask is set, so a combined mask matches on any of its
        /// members. Passing None always returns false.
        /// </summary>
        public bool Has(ApexRaceSignal signal)
        {
            return (Signals & signal) != ApexRaceSignal.None;
        }
    }

    /// <summary>
    /// Applies deterministic green latching and presentation debounce.
    /// </summary>
    public sealed class ApexRaceStateResolver
    {
        private readonly TimeSpan _debounce;
        private ApexDisplayState _current;
        /// <summary>
        /// _candidate and _candidateSinceUtc track the state that is waiting out the debounce and
        /// when it was first selected.
        /// </summary>
        private ApexDisplayState _candidate;
        private DateTime _candidateSinceUtc;
        /// <summary>
        /// _greenWasActive holds the previous frame's green bit for rising-edge detection.
        /// _greenUntilUtc is the end of the current green latch.
        /// </summary>
        private bool _greenWasActive;
        private DateTime _greenUntilUtc;

        public ApexRaceStateResolver(TimeSpan debounce)
        {
            // A negative debounce is treated as zero, which commits every change the first time it
            // is selected.
            _debounce = debounce < TimeSpan.Zero ? TimeSpan.Zero : debounce;
        }

        public ApexDisplayState Current { get { return _current; } }

        public StateTransition Resolve(ApexRaceSnapshot snapshot, TimeSpan greenDuration)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            DateTime now = snapshot.TimestampUtc;
            // The latch starts only on the rising edge of green, so a held green does not extend
            // it.
            bool greenActive = snapshot.Has(ApexRaceSignal.Green);
            if (greenActive && !_greenWasActive)
                _greenUntilUtc = now + Clamp(greenDuration, TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(5));
            _greenWasActive = greenActive;

            // Green is only eligible while the latch runs. Once the latch expires, a green bit
            // that is still set no longer yields Green.
            ApexDisplayState selected = Select(snapshot, now < _greenUntilUtc);
            // The debounce is bypassed in four cases: the new state is urgent or a start state,
            // the display is leaving an urgent state for any other state, or the game stopped and
            // the display would go blank.
            bool immediate = IsImmediate(selected) || IsStart(selected) || IsImmediate(_current) && selected != _current || (_current != ApexDisplayState.None && selected == ApexDisplayState.None && !snapshot.GameRunning);
            // When the selection is unchanged, resetting the candidate discards any pending change
            // that flickered back before its debounce elapsed.
            if (selected == _current)
            {
                _candidate = selected;
                return new StateTransition(_current, _current, now, immediate);
            }
            if (immediate) return Commit(selected, now, true);
            // A new candidate starts its own debounce clock. With a zero debounce it commits at
            // once.
            if (selected != _candidate)
            {
                _candidate = selected;
                _candidateSinceUtc = now;
                if (_debounce == TimeSpan.Zero) return Commit(selected, now, false);
                return new StateTransition(_current, _current, now, false);
            }
            // Example with a 300 ms debounce: SafetyCar seen at t=0 becomes the candidate, is
            // still pending at t=200, and is committed at t=300 if every frame in between selected
            // it.
            if (now - _candidateSinceUtc >= _debounce) return Commit(selected, now, false);
            return new StateTransition(_current, _current, now, false);
        }

        /// <summary>
        /// Sets the state directly, skipping selection and debounce, and reports the change as
        /// immediate. The green latch fields are not touched.
        /// </summary>
        public StateTransition Force(ApexDisplayState state, DateTime nowUtc)
        {
            return Commit(state, nowUtc, true);
        }

        /// <summary>
        /// Ends any running latch. Because _greenWasActive is kept, a green bit that stays set will
        /// not relatch until it clears and rises again.
        /// </summary>
        public void CancelGreenLatch()
        {
            _greenUntilUtc = default(DateTime);
        }

        /// <summary>
        /// Returns every field except the debounce to its constructed value.
        /// </summary>
        public void Reset()
        {
            _current = ApexDisplayState.None;
            _candidate = ApexDisplayState.None;
            _candidateSinceUtc = default(DateTime);
            _greenWasActive = false;
            _greenUntilUtc = default(DateTime);
        }

        /// <summary>
        /// Setting the candidate equal to the committed state means the next Resolve with the same
        /// selection takes the unchanged path.
        /// </summary>
        private StateTransition Commit(ApexDisplayState state, DateTime now, bool immediate)
        {
            ApexDisplayState previous = _current;
            _current = state;
            _candidate = state;
            _candidateSinceUtc = now;
            return new StateTransition(previous, state, now, immediate);
        }

        /// <summary>
        /// Priority order: no game or no telemetry gives None. An active start phase beats every
        /// flag, and Set maps straight to StartLight5. Flags follow from Red down to Penalty, then
        /// latched green, with Rain last.
        /// </summary>
        private static ApexDisplayState Select(ApexRaceSnapshot s, bool greenLatched)
        {
            if (!s.GameRunning || !s.TelemetryActive) return ApexDisplayState.None;
            switch (s.StartSignal)
            {
                case ApexStartSignal.Ready: return ApexDisplayState.StartArmed;
                case ApexStartSignal.Set: return ApexDisplayState.StartLight5;
                case ApexStartSignal.Go:
                case ApexStartSignal.GoCompleteSequence: return ApexDisplayState.StartGo;
            }
            if (s.Has(ApexRaceSignal.Red)) return ApexDisplayState.Red;
            if (s.Has(ApexRaceSignal.Checkered)) return ApexDisplayState.Checkered;
            if (s.Has(ApexRaceSignal.Disqualified)) return ApexDisplayState.Disqualified;
            if (s.Has(ApexRaceSignal.Black)) return ApexDisplayState.Black;
            if (s.Has(ApexRaceSignal.Repair)) return ApexDisplayState.Repair;
            if (s.Has(ApexRaceSignal.OneLapToGreen)) return ApexDisplayState.OneLapToGreen;
            if (s.Has(ApexRaceSignal.SafetyCar)) return ApexDisplayState.SafetyCar;
            if (s.Has(ApexRaceSignal.VirtualSafetyCar)) return ApexDisplayState.VirtualSafetyCar;
            if (s.Has(ApexRaceSignal.FullCourseYellow)) return ApexDisplayState.FullCourseYellow;
            if (s.Has(ApexRaceSignal.DoubleYellow)) return ApexDisplayState.DoubleYellow;
            if (s.Has(ApexRaceSignal.WavingYellow)) return ApexDisplayState.WavingYellow;
            if (s.Has(ApexRaceSignal.LocalYellow)) return ApexDisplayState.LocalYellow;
            if (s.Has(ApexRaceSignal.Debris)) return ApexDisplayState.Debris;
            if (s.Has(ApexRaceSignal.Blue)) return ApexDisplayState.Blue;
            if (s.Has(ApexRaceSignal.PitLimiterWarning)) return ApexDisplayState.PitLimiterWarning;
            if (s.Has(ApexRaceSignal.SpotterBoth)) return ApexDisplayState.SpotterBoth;
            if (s.Has(ApexRaceSignal.SpotterLeft)) return ApexDisplayState.SpotterLeft;
            if (s.Has(ApexRaceSignal.SpotterRight)) return ApexDisplayState.SpotterRight;
            if (s.Has(ApexRaceSignal.White)) return ApexDisplayState.White;
            if (s.Has(ApexRaceSignal.PitLimiter)) return ApexDisplayState.PitLimiter;
            if (s.Has(ApexRaceSignal.PitLane)) return ApexDisplayState.PitLane;
            if (s.Has(ApexRaceSignal.Penalty)) return ApexDisplayState.Penalty;
            if (greenLatched) return ApexDisplayState.Green;
            if (s.Has(ApexRaceSignal.Rain)) return ApexDisplayState.Rain;
            return ApexDisplayState.None;
        }

        /// <summary>
        /// States that bypass the debounce both when entered and when left.
        /// </summary>
        private static bool IsImmediate(ApexDisplayState state) => state == ApexDisplayState.Red || state == ApexDisplayState.LocalYellow || state == ApexDisplayState.WavingYellow || state == ApexDisplayState.DoubleYellow || state == ApexDisplayState.FullCourseYellow || state == ApexDisplayState.Blue || state == ApexDisplayState.Penalty || state == ApexDisplayState.Black || state == ApexDisplayState.Disqualified || state == ApexDisplayState.Checkered || state == ApexDisplayState.PitLimiterWarning;
        private static bool IsStart(ApexDisplayState state) => state >= ApexDisplayState.StartArmed && state <= ApexDisplayState.StartGo;
        private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }

    /// <summary>
    /// Describes what an adapter supports as capability flags and free-text notes. It is plain data
    /// with no behaviour.
    /// </summary>
    public sealed class GameCapabilities
    {
        public string GameName { get; set; }
        public bool NativeStartSync { get; set; }
        public bool DerivedStartSync { get; set; }
        public bool BasicFlags { get; set; }
        public bool SectorYellow { get; set; }
        public bool Spotter { get; set; }
        public bool PitIntegration { get; set; }
        public bool Rain { get; set; }
        public bool Debris { get; set; }
        public bool OneLapToGreen { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Result of one Resolve or Force call. Changed is true only when Previous and Current differ,
    /// and Immediate marks a change made without waiting for the debounce.
    /// </summary>
    public sealed class StateTransition
    {
        public StateTransition(ApexDisplayState previous, ApexDisplayState current, DateTime timestampUtc, bool immediate) { Previous = previous; Current = current; TimestampUtc = timestampUtc; Immediate = immediate; }
        public ApexDisplayState Previous { get; private set; }
        public ApexDisplayState Current { get; private set; }
        public DateTime TimestampUtc { get; private set; }
        public bool Immediate { get; private set; }
        public bool Changed { get { return Previous != Current; } }
    }
}
