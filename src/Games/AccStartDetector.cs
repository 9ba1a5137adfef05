/*
 * Turns per-frame telemetry and raw game properties into start-light signals for a race session.
 * Update runs once per frame. A global red flag on lap 1 or earlier marks the formation phase.
 * While it stays red, ShouldArmFromRemainingDistance tracks normalized lap position and returns
 * Ready once the remaining distance to the start point falls inside a lead distance built from
 * speed and grid slot. The green edge, or red clearing, then ends the cycle with Go or
 * GoCompleteSequence. Position-tracking fields carry over between frames within a cycle, and the
 * pole car's green position per track length survives every reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Settings;

namespace APEX.Motorsport.StartLight.SimHub.Games
{
    internal sealed class AccStartDetector
    {
        /// <summary>
        /// Once armed, a red flag that lasts longer than this aborts the cycle with Hidden, and no
        /// re-arming happens until the cycle is reset.
        /// </summary>
        private static readonly TimeSpan MaximumArmedDuration = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Used three ways: as the lowest accepted track length (read or estimated), as the cap on
        /// one frame's distance step, and as the bound on a DistanceTraveled delta.
        /// </summary>
        private const double MinimumTrackLengthMetres = 500;
        private const double MinimumMovementKmh = 3;
        /// <summary>
        /// The lead distance is clamped to 30–220 m whatever the speed and grid slot.
        /// </summary>
        private const double MinimumLeadMetres = 30;
        private const double MaximumLeadMetres = 220;
        /// <summary>
        /// Seconds of travel at the current speed that go into the lead distance.
        /// </summary>
        private const double SequenceSeconds = 4.75;
        private const double BasePackAllowanceMetres = 0;
        /// <summary>
        /// Each grid slot behind pole adds 7 m of lead; for example P10 adds 9 × 7 = 63 m, and the
        /// total is capped at 150 m (reached from P23 on).
        /// </summary>
        private const double GridSlotAllowanceMetres = 7;
        private const double MaximumPackAllowanceMetres = 150;
        /// <summary>
        /// _armed means Ready is being shown. _completed blocks any further arming under red until
        /// ResetCycle. _formationRedSeen lets a later green or red-clear still emit Go without
        /// arming.
        /// </summary>
        private bool _armed;
        private bool _completed;
        private bool _formationRedSeen;
        /// <summary>
        /// Green state from the previous frame, used to detect its rising edge.
        /// </summary>
        private bool _globalGreenWasActive;
        private bool _sessionIndexKnown;
        private long _sessionIndex;
        private DateTime _armedAtUtc;
        /// <summary>
        /// The fields from here to _estimatedTrackLength are per-cycle position tracking and are
        /// cleared together by ResetPositionTracking.
        /// </summary>
        private bool _positionKnown;
        private double _lastPosition;
        private int _forwardSamples;
        /// <summary>
        /// Set on the first sample when the car is already near the target; arming then waits until
        /// a lap wrap has been observed.
        /// </summary>
        private bool _wrapRequired;
        private bool _wrapObserved;
        private DateTime _lastPositionAtUtc;
        private bool _distanceKnown;
        private double _lastDistanceTraveled;
        /// <summary>
        /// Running sums of lap fraction and metres whose ratio gives the estimated track length.
        /// </summary>
        private double _accumulatedProgress;
        private double _accumulatedDistance;
        private double _estimatedTrackLength;
        /// <summary>
        /// Keyed by track length rounded to whole metres; holds the smallest normalized position at
        /// which the player, in P1, saw green.
        /// </summary>
        private readonly Dictionary<int, double> _poleGreenPositionByTrack = new Dictionary<int, double>();

        /// <summary>
        /// Checks run in a fixed priority. Leaving a race or entering replay resets everything. A
        /// session index change resets the cycle. A rising green edge completes the cycle, and this
        /// happens before the enabled check. Disabling resets the cycle. Lap 2 or later completes
        /// it. Red arms the detector or holds Ready. Red clearing after a red phase gives Go.
        /// Hidden is returned only when the step stops a Ready that was being shown.
        /// </summary>
        public ApexStartSignal Update(TelemetryFrame frame, IPropertyReader properties, ExtendedPropertyBindings bindings, bool enabled)
        {
            if (!frame.GameRunning || frame.ReplayMode || !IsRace(frame.SessionName))
            {
                bool stop = _armed;
                Reset();
                return stop ? ApexStartSignal.Hidden : ApexStartSignal.None;
            }

            // The session changed while still in a race, so the cycle restarts but the newly read
            // index is kept.
            if (RefreshSessionIndex(properties, bindings))
            {
                bool reset = _armed;
                ResetCycle();
                return reset ? ApexStartSignal.Hidden : ApexStartSignal.None;
            }

            bool currentGlobalGreen = ReadBoolean(properties, bindings.AccGlobalGreen, "DataCorePlugin.GameRawData.Graphics.globalGreen", "GameRawData.Graphics.globalGreen");
            bool currentGlobalRed = ReadBoolean(properties, bindings.AccGlobalRed, "DataCorePlugin.GameRawData.Graphics.globalRed", "GameRawData.Graphics.globalRed");
            // Completion and the pole position are recorded even when disabled, but a signal goes
            // out only if enabled and a red or armed phase came first.
            if (currentGlobalGreen && !_globalGreenWasActive)
            {
                bool sync = enabled && (_armed || _formationRedSeen);
                bool buildSequence = _armed;
                RememberPoleGreenPosition(properties, bindings);
                Complete();
                _globalGreenWasActive = true;
                return sync ? (buildSequence ? ApexStartSignal.GoCompleteSequence : ApexStartSignal.Go) : ApexStartSignal.None;
            }

            _globalGreenWasActive = currentGlobalGreen;

            if (!enabled)
            {
                bool stop = _armed;
                ResetCycle();
                // ResetCycle clears the green memory; restoring it stops a green that is still on
                // from looking like a new rising edge next frame.
                _globalGreenWasActive = currentGlobalGreen;
                return stop ? ApexStartSignal.Hidden : ApexStartSignal.None;
            }

            // Past lap 1 no start is expected; Complete sets _completed, so later red flags are
            // ignored.
            if (frame.CurrentLap > 1)
            {
                bool stop = _armed;
                Complete();
                return stop ? ApexStartSignal.Hidden : ApexStartSignal.None;
            }

            if (currentGlobalRed)
            {
                if (_completed) return ApexStartSignal.None;
                _formationRedSeen = true;
                if (!_armed && ShouldArmFromRemainingDistance(frame, properties, bindings))
                {
                    _armed = true;
                    _armedAtUtc = frame.TimestampUtc;
                    return ApexStartSignal.Ready;
                }
                if (_armed)
                {
                    // Example: armed at t = 10 s with red still on at t = 25.1 s gives Hidden.
                    // AbortCycle keeps _formationRedSeen, so a plain Go still follows when red
                    // ends.
                    if (frame.TimestampUtc - _armedAtUtc > MaximumArmedDuration)
                    {
                        AbortCycle();
                        return ApexStartSignal.Hidden;
                    }
                    return ApexStartSignal.Ready;
                }
                return ApexStartSignal.None;
            }

            // Red has cleared without a green edge being read, and this is treated as the start.
            if (_armed || _formationRedSeen)
            {
                bool newStartSequence = _armed;
                RememberPoleGreenPosition(properties, bindings);
                Complete();
                return newStartSequence ? ApexStartSignal.GoCompleteSequence : ApexStartSignal.Go;
            }

            // With no red phase, tracking is dropped so the next red starts from a fresh first
            // sample.
            ResetPositionTracking();
            return ApexStartSignal.None;
        }

        public void Reset()
        {
            _sessionIndexKnown = false;
            _sessionIndex = 0;
            ResetCycle();
        }

        /// <summary>
        /// Clears only the cycle and keeps the known session index, so a restart in the same
        /// session can arm again without being seen as a session change.
        /// </summary>
        public void RearmForRestart()
        {
            ResetCycle();
        }

        /// <summary>
        /// Returns true only when all of these hold: a valid position sample follows an earlier
        /// one, any required wrap has been seen, at least three small forward steps happened in a
        /// row, and a known track length puts the remaining distance within the lead. The first
        /// call only records a baseline.
        /// </summary>
        private bool ShouldArmFromRemainingDistance(TelemetryFrame frame, IPropertyReader properties, ExtendedPropertyBindings bindings)
        {
            double position;
            // An unreadable or out-of-range position leaves all tracking state as it was.
            if (!TryReadDouble(properties, bindings.AccNormalizedCarPosition, out position, "DataCorePlugin.GameRawData.Graphics.NormalizedCarPosition", "DataCorePlugin.GameRawData.Graphics.normalizedCarPosition", "GameRawData.Graphics.NormalizedCarPosition") || position < 0 || position > 1)
            {
                return false;
            }

            double trackLength;
            bool trackLengthKnown = TryReadTrackLength(properties, bindings, out trackLength);
            if (!trackLengthKnown && _estimatedTrackLength >= MinimumTrackLengthMetres)
            {
                trackLength = _estimatedTrackLength;
                trackLengthKnown = true;
            }

            // Speed is floored at 8 m/s. Example: 100 km/h is 27.78 m/s, × 4.75 = 131.9 m, plus 63
            // m for P10 gives 194.9 m. A stationary pole car gets 8 × 4.75 = 38 m.
            double speedMetresPerSecond = Math.Max(frame.SpeedKmh / 3.6, 8);
            double packAllowance = BasePackAllowanceMetres;
            long playerPosition;
            if (TryReadInt64(properties, bindings.AccPlayerPosition, out playerPosition, "DataCorePlugin.GameRawData.Graphics.Position", "GameRawData.Graphics.Position") && playerPosition > 1)
            {
                packAllowance += Math.Min((playerPosition - 1) * GridSlotAllowanceMetres, MaximumPackAllowanceMetres);
            }

            double leadDistance = Clamp(speedMetresPerSecond * SequenceSeconds + packAllowance, MinimumLeadMetres, MaximumLeadMetres);
            // Without a track length, MaxValue keeps the final comparison false.
            double remainingDistance = trackLengthKnown ? GetRemainingDistance(position, trackLength) : double.MaxValue;

            if (!_positionKnown)
            {
                _positionKnown = true;
                _lastPosition = position;
                _lastPositionAtUtc = frame.TimestampUtc;
                CaptureInitialDistance(properties, bindings);
                // Example: with a 5000 m track and a 100 m lead, a first sample within 130 m of
                // the target sets _wrapRequired. Without a length, a fraction of at least 0.95
                // sets it.
                _wrapRequired = trackLengthKnown ? remainingDistance <= leadDistance + MinimumLeadMetres : position >= 0.95;
                return false;
            }

            double delta = position - _lastPosition;
            double forwardProgress = delta;
            // A jump from above 0.80 to below 0.20 counts as crossing the lap boundary. Progress
            // is taken across it, so 0.98 → 0.01 gives 0.03, and the forward-sample count
            // restarts.
            if (_lastPosition > 0.80 && position < 0.20)
            {
                _wrapObserved = true;
                _forwardSamples = 0;
                forwardProgress = (1 - _lastPosition) + position;
            }
            else if (delta > 0 && delta < 0.05 && frame.SpeedKmh >= MinimumMovementKmh)
            {
                // Counts a forward step under 5% of a lap while moving at 3 km/h or more.
                _forwardSamples++;
            }
            else if (delta < -0.05 || delta >= 0.05)
            {
                // A jump of 5% or more in either direction restarts the count. Tiny backward
                // steps, or steps taken while too slow, leave it unchanged.
                _forwardSamples = 0;
            }

            // This must run before _lastPositionAtUtc is updated, because the estimate measures
            // elapsed time from the previous sample.
            UpdateTrackLengthEstimate(frame, properties, bindings, forwardProgress);

            _lastPosition = position;
            _lastPositionAtUtc = frame.TimestampUtc;
            // The estimate may have just become usable, so the remaining distance is worked out
            // again.
            if (!trackLengthKnown && _estimatedTrackLength >= MinimumTrackLengthMetres)
            {
                trackLength = _estimatedTrackLength;
                trackLengthKnown = true;
                remainingDistance = GetRemainingDistance(position, trackLength);
            }
            if (_wrapRequired && !_wrapObserved) return false;
            if (_forwardSamples < 3) return false;

            return trackLengthKnown && remainingDistance <= leadDistance;
        }

        /// <summary>
        /// The target is the remembered pole green position for this track, or 1.0 (the lap line).
        /// Example: target 0.97, position 0.90, length 5000 m gives 350 m. A car past the target
        /// counts a full lap more unless a wrap was seen: 0.98 gives 0.99 × 5000 = 4950 m.
        /// </summary>
        private double GetRemainingDistance(double position, double trackLength)
        {
            int trackKey = (int)Math.Round(trackLength, MidpointRounding.AwayFromZero);
            double polePosition;
            if (!_poleGreenPositionByTrack.TryGetValue(trackKey, out polePosition))
            {
                polePosition = 1.0;
            }

            double remainingFraction = polePosition - position;
            if (remainingFraction < 0)
            {
                remainingFraction = _wrapObserved ? 0 : remainingFraction + 1;
            }

            return Math.Max(0, remainingFraction * trackLength);
        }

        /// <summary>
        /// Records only when the player is P1, the track length comes from properties (not the
        /// estimate) and the position lies in 0.50–1. Keeping the smallest value means the earliest
        /// green point seen wins; for example 0.985 then 0.972 stores 0.972.
        /// </summary>
        private void RememberPoleGreenPosition(IPropertyReader properties, ExtendedPropertyBindings bindings)
        {
            long playerPosition;
            if (!TryReadInt64(properties, bindings.AccPlayerPosition, out playerPosition, "DataCorePlugin.GameRawData.Graphics.Position", "GameRawData.Graphics.Position") || playerPosition != 1)
            {
                return;
            }

            double trackLength;
            if (!TryReadTrackLength(properties, bindings, out trackLength))
            {
                return;
            }

            double position;
            if (!TryReadDouble(properties, bindings.AccNormalizedCarPosition, out position, "DataCorePlugin.GameRawData.Graphics.NormalizedCarPosition", "DataCorePlugin.GameRawData.Graphics.normalizedCarPosition", "GameRawData.Graphics.NormalizedCarPosition") || position < 0.50 || position > 1)
            {
                return;
            }

            int trackKey = (int)Math.Round(trackLength, MidpointRounding.AwayFromZero);
            double previous;
            if (!_poleGreenPositionByTrack.TryGetValue(trackKey, out previous) || position < previous)
            {
                _poleGreenPositionByTrack[trackKey] = position;
            }
        }

        /// <summary>
        /// Sets a fresh DistanceTraveled baseline. A negative or unreadable value leaves
        /// _distanceKnown as it was.
        /// </summary>
        private void CaptureInitialDistance(IPropertyReader properties, ExtendedPropertyBindings bindings)
        {
            double distanceTraveled;
            if (TryReadDouble(properties, bindings.AccDistanceTraveled, out distanceTraveled, "DataCorePlugin.GameRawData.Graphics.DistanceTraveled", "GameRawData.Graphics.DistanceTraveled") && distanceTraveled >= 0)
            {
                _distanceKnown = true;
                _lastDistanceTraveled = distanceTraveled;
            }
        }

        /// <summary>
        /// Rejects progress outside (0, 0.05) and time gaps outside (0, 2 s], and re-baselines
        /// distance in that case. The step comes from a DistanceTraveled delta under 500 m, or
        /// failing that from speed × elapsed. Example: 0.01 of a lap over 55 m estimates 5500 m.
        /// The estimate is kept only between 500 and 30000 m, after at least 0.005 of a lap and 20
        /// m.
        /// </summary>
        private void UpdateTrackLengthEstimate(TelemetryFrame frame, IPropertyReader properties, ExtendedPropertyBindings bindings, double forwardProgress)
        {
            TimeSpan elapsed = frame.TimestampUtc - _lastPositionAtUtc;
            if (forwardProgress <= 0 || forwardProgress >= 0.05 || elapsed <= TimeSpan.Zero || elapsed > TimeSpan.FromSeconds(2))
            {
                CaptureInitialDistance(properties, bindings);
                return;
            }

            double distanceStep = 0;
            double distanceTraveled;
            if (TryReadDouble(properties, bindings.AccDistanceTraveled, out distanceTraveled, "DataCorePlugin.GameRawData.Graphics.DistanceTraveled", "GameRawData.Graphics.DistanceTraveled") && distanceTraveled >= 0)
            {
                if (_distanceKnown)
                {
                    double deltaDistance = distanceTraveled - _lastDistanceTraveled;
                    if (deltaDistance > 0 && deltaDistance < MinimumTrackLengthMetres)
                    {
                        distanceStep = deltaDistance;
                    }
                }
                _distanceKnown = true;
                _lastDistanceTraveled = distanceTraveled;
            }

            if (distanceStep <= 0)
            {
                distanceStep = Math.Max(frame.SpeedKmh / 3.6, 0) * elapsed.TotalSeconds;
            }

            if (distanceStep <= 0 || distanceStep > MinimumTrackLengthMetres)
            {
                return;
            }

            _accumulatedProgress += forwardProgress;
            _accumulatedDistance += distanceStep;
            if (_accumulatedProgress < 0.005 || _accumulatedDistance < 20) return;

            double estimate = _accumulatedDistance / _accumulatedProgress;
            if (estimate >= MinimumTrackLengthMetres && estimate <= 30000)
            {
                _estimatedTrackLength = estimate;
            }
        }

        /// <summary>
        /// The first candidate that reads as at least 500 m wins; a shorter reading falls through
        /// to the next path. The configured binding is tried after the two TrackMeters paths.
        /// </summary>
        private static bool TryReadTrackLength(IPropertyReader properties, ExtendedPropertyBindings bindings, out double value)
        {
            string[] candidates =
            {
                "DataCorePlugin.GameRawData.Track.TrackMeters",
                "GameRawData.Track.TrackMeters",
                bindings.AccTrackSplineLength,
                "DataCorePlugin.GameRawData.StaticInfo.TrackSplineLength",
                "DataCorePlugin.GameRawData.StaticInfo.TrackSPlineLength",
                "GameRawData.StaticInfo.TrackSplineLength"
            };
            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate) && properties.TryGetDouble(candidate, out value) && value >= MinimumTrackLengthMetres) return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// Clears the formation flag, so no further Go comes from this cycle.
        /// </summary>
        private void Complete()
        {
            _armed = false;
            _completed = true;
            _formationRedSeen = false;
            _armedAtUtc = default(DateTime);
            ResetPositionTracking();
        }

        private void AbortCycle()
        {
            _armed = false;
            _completed = true;
            _armedAtUtc = default(DateTime);
            ResetPositionTracking();
        }

        /// <summary>
        /// Unlike Complete and AbortCycle, this clears _completed and the green memory, so red can
        /// arm again.
        /// </summary>
        private void ResetCycle()
        {
            _armed = false;
            _completed = false;
            _formationRedSeen = false;
            _globalGreenWasActive = false;
            _armedAtUtc = default(DateTime);
            ResetPositionTracking();
        }

        private void ResetPositionTracking()
        {
            _positionKnown = false;
            _lastPosition = 0;
            _forwardSamples = 0;
            _wrapRequired = false;
            _wrapObserved = false;
            _lastPositionAtUtc = default(DateTime);
            _distanceKnown = false;
            _lastDistanceTraveled = 0;
            _accumulatedProgress = 0;
            _accumulatedDistance = 0;
            _estimatedTrackLength = 0;
        }

        /// <summary>
        /// The first reading only records the index. An unreadable index keeps the old one and
        /// reports no change.
        /// </summary>
        private bool RefreshSessionIndex(IPropertyReader properties, ExtendedPropertyBindings bindings)
        {
            long index;
            if (!TryReadInt64(properties, bindings.AccSessionIndex, out index, "DataCorePlugin.GameRawData.Graphics.SessionIndex", "GameRawData.Graphics.SessionIndex"))
            {
                return false;
            }
            bool changed = _sessionIndexKnown && index != _sessionIndex;
            _sessionIndexKnown = true;
            _sessionIndex = index;
            return changed;
        }

        /// <summary>
        /// Tries the configured path first, then each fallback, skipping any fallback equal to that
        /// path regardless of case.
        /// </summary>
        private static bool TryReadInt64(IPropertyReader properties, string configuredPath, out long value, params string[] fallbacks)
        {
            if (TryConvertInt64(properties, configuredPath, out value)) return true;
            for (int i = 0; i < fallbacks.Length; i++)
            {
                if (string.Equals(configuredPath, fallbacks[i], StringComparison.OrdinalIgnoreCase)) continue;
                if (TryConvertInt64(properties, fallbacks[i], out value)) return true;
            }
            value = 0;
            return false;
        }

        private static bool TryConvertInt64(IPropertyReader properties, string path, out long value)
        {
            value = 0;
            object raw;
            if (string.IsNullOrWhiteSpace(path) || !properties.TryGet(path, out raw) || raw == null) return false;
            try
            {
                // A double source is rounded to the nearest integer with ties going to even, as
                // Convert.ToInt64 does; strings are parsed with the invariant culture.
                value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }
        }

        private static bool TryReadDouble(IPropertyReader properties, string configuredPath, out double value, params string[] fallbacks)
        {
            if (!string.IsNullOrWhiteSpace(configuredPath) && properties.TryGetDouble(configuredPath, out value)) return true;
            for (int i = 0; i < fallbacks.Length; i++)
            {
                if (string.Equals(configuredPath, fallbacks[i], StringComparison.OrdinalIgnoreCase)) continue;
                if (properties.TryGetDouble(fallbacks[i], out value)) return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// An unreadable flag reads as false, so a missing property counts as no flag shown.
        /// </summary>
        private static bool ReadBoolean(IPropertyReader properties, string configuredPath, params string[] fallbacks)
        {
            bool value;
            if (!string.IsNullOrWhiteSpace(configuredPath) && properties.TryGetBoolean(configuredPath, out value)) return value;
            for (int i = 0; i < fallbacks.Length; i++)
            {
                if (string.Equals(configuredPath, fallbacks[i], StringComparison.OrdinalIgnoreCase)) continue;
                if (properties.TryGetBoolean(fallbacks[i], out value)) return value;
            }
            return false;
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }

        /// <summary>
        /// A case-insensitive substring match, so any session name containing "race" counts; null
        /// or empty does not.
        /// </summary>
        private static bool IsRace(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOf("race", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
