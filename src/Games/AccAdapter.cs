/*
 * Turns each telemetry frame plus raw property reads into a race snapshot for one racing title.
 * Update builds the base snapshot, then layers penalty and disqualification alerts, global and
 * sector flags, pit state and rain, and attaches the start signal. Instance fields remember the
 * session index, whether the race has gone green, the last global-red reading and the last
 * distance traveled. Comparing these across consecutive frames lets the adapter spot a restart and
 * rearm the start detector. Update is meant to run once per frame in order, and Reset clears all
 * remembered state.
 */
using System;
using APEX.Motorsport.StartLight.SimHub.Core;
using APEX.Motorsport.StartLight.SimHub.Settings;

namespace APEX.Motorsport.StartLight.SimHub.Games
{
	public sealed class AccAdapter : GameAdapterBase
	{
		/// <summary>
		/// Start detector owned by this adapter; it is rearmed when a restart is detected and
		/// cleared by Reset.
		/// </summary>
		private readonly AccStartDetector _start = new AccStartDetector();
		/// <summary>
		/// Set once global green is seen or the lap count passes 1. While it is false in a race
		/// with derived start enabled, global red is not reported as a Red signal.
		/// </summary>
		private bool _raceWentGreen;
		private bool _sessionIndexKnown;
		private long _sessionIndex;
		private bool _globalRedWasActive;
		private bool _distanceKnown;
		private double _lastDistanceTraveled;

		public override string Id
		{
			get { return "acc"; }
		}

		public override string DisplayName
		{
			get { return "Assetto Corsa Competizione"; }
		}

		public override GameCapabilities Capabilities { get; } = new GameCapabilities
		{
			GameName = "Assetto Corsa Competizione",
			DerivedStartSync = true,
			BasicFlags = true,
			SectorYellow = true,
			PitIntegration = true,
			Rain = true,
			Notes = "Manual opt-in rolling start uses globalRed, normalized track position and globalGreen; red stages are locally timed."
		};

		public override bool Supports(string name)
		{
			return string.Equals(name, "AssettoCorsaCompetizione", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(name, "ACC", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// RefreshRaceStartState runs before _start.Update, so a restart found on this frame rearms
		/// the detector before it sees the same frame. The detector is updated even when StartSync
		/// is off, but its signal is copied only when StartSync is on.
		/// </summary>
		public override ApexRaceSnapshot Update(TelemetryFrame frame, IPropertyReader properties, PluginSettings settings)
		{
			ApexRaceSnapshot result = Create(frame);
			bool derivedStart = settings.StartSync && settings.DerivedStartAcc;
			AddNormalizedFlags(frame, settings, result);
			AdjustAlerts(frame, properties, settings, result);
			if (RefreshRaceStartState(frame, properties, settings.ExtendedProperties))
				_start.RearmForRestart();
			ApexStartSignal startSignal = _start.Update(frame, properties, settings.ExtendedProperties, derivedStart);
			if (settings.RaceFlags)
			{
				// Keeps the red stage of a derived start from being shown as a race-stopping red
				// flag until the race has gone green.
				bool suppressStartRed = derivedStart && IsRace(frame.SessionName) && !_raceWentGreen;
				AddGlobalFlags(properties, settings.ExtendedProperties, result, suppressStartRed);
				bool globalYellow;
				// Global yellow replaces any local or full-course yellow already set with a single
				// FullCourseYellow.
				if (properties.TryGetBoolean(settings.ExtendedProperties.AccGlobalYellow, out globalYellow) && globalYellow)
				{
					result.Signals &= ~(ApexRaceSignal.LocalYellow | ApexRaceSignal.FullCourseYellow);
					result.Signals |= ApexRaceSignal.FullCourseYellow;
				}
				else
				{
					bool completeSectorData;
					// Sector data overrides the earlier yellows only when all three sector
					// readings exist and the sector index is 0 to 2. Otherwise the yellows already
					// in the snapshot are kept.
					bool localYellow = TryRelevantSectorYellow(frame.CurrentSectorIndex, properties, settings.ExtendedProperties, out completeSectorData);
					if (completeSectorData)
					{
						result.Signals &= ~(ApexRaceSignal.LocalYellow | ApexRaceSignal.FullCourseYellow);
						if (localYellow)
							result.Signals |= ApexRaceSignal.LocalYellow;
					}
				}
			}
			AddPit(frame, settings, result, frame.PitLimiterAvailable, true);
			double rain;
			// Values at or below 0.001 do not count as rain.
			if (settings.Rain && properties.TryGetDouble(settings.ExtendedProperties.AccRain, out rain) && rain > 0.001)
				result.Signals |= ApexRaceSignal.Rain;
			if (settings.StartSync)
				result.StartSignal = startSignal;
			return result;
		}

		public override void Reset()
		{
			_start.Reset();
			_raceWentGreen = false;
			_sessionIndexKnown = false;
			_sessionIndex = 0L;
			_globalRedWasActive = false;
			_distanceKnown = false;
			_lastDistanceTraveled = 0d;
		}

		/// <summary>
		/// Returns true only for a restart within one session. That needs all of: the race already
		/// went green, global red rising from off to on, no global green, a distance reset, the car
		/// in the last quarter of the lap, and a race session. Example: previous distance 4000, now
		/// 10 at position 0.9 with red just turned on gives a restart.
		/// </summary>
		private bool RefreshRaceStartState(TelemetryFrame frame, IPropertyReader properties, ExtendedPropertyBindings bindings)
		{
			bool sessionChanged = false;
			long sessionIndex;
			if (TryReadSessionIndex(properties, bindings, out sessionIndex))
			{
				// A new session index clears the green state and the distance memory. That frame's
				// sessionChanged flag also blocks a restart, so the distance drop of a new session
				// is not taken as one.
				if (_sessionIndexKnown && sessionIndex != _sessionIndex)
				{
					_raceWentGreen = false;
					sessionChanged = true;
					_distanceKnown = false;
				}
				_sessionIndexKnown = true;
				_sessionIndex = sessionIndex;
			}

			bool globalGreen;
			bool hasGlobalGreen = TryReadBoolean(properties, bindings.AccGlobalGreen, out globalGreen,
				"DataCorePlugin.GameRawData.Graphics.globalGreen", "GameRawData.Graphics.globalGreen");
			bool globalRed;
			bool hasGlobalRed = TryReadBoolean(properties, bindings.AccGlobalRed, out globalRed,
				"DataCorePlugin.GameRawData.Graphics.globalRed", "GameRawData.Graphics.globalRed");
			double distanceTraveled;
			bool hasDistance = TryReadDouble(properties, bindings.AccDistanceTraveled, out distanceTraveled,
				"DataCorePlugin.GameRawData.Graphics.DistanceTraveled", "GameRawData.Graphics.DistanceTraveled");
			double carPosition;
			bool hasCarPosition = TryReadDouble(properties, bindings.AccNormalizedCarPosition, out carPosition,
				"DataCorePlugin.GameRawData.Graphics.NormalizedCarPosition", "DataCorePlugin.GameRawData.Graphics.normalizedCarPosition", "GameRawData.Graphics.NormalizedCarPosition");

			// Reset means the distance is now in 0 to 25 and the previous value was at least 25
			// higher. Previous 4000, now 10: 4000 >= 35, a reset. Previous 30, now 10: 30 >= 35
			// fails.
			bool distanceReset = hasDistance && _distanceKnown && distanceTraveled >= 0d && distanceTraveled <= 25d
				&& _lastDistanceTraveled >= distanceTraveled + 25d;
			// Normalized position 0.75 to 1 means the car is in the final quarter of the lap, near
			// the line.
			bool nearLineEnd = hasCarPosition && carPosition >= 0.75 && carPosition <= 1d;
			bool restart = !sessionChanged && _raceWentGreen && hasGlobalRed && globalRed && !_globalRedWasActive
				&& !(hasGlobalGreen && globalGreen) && distanceReset && nearLineEnd && IsRace(frame.SessionName);

			if (restart)
				_raceWentGreen = false;
			if (hasGlobalGreen && globalGreen)
				_raceWentGreen = true;
			// Reaching lap 2 or later marks the race green, except on the frame that detected the
			// restart.
			if (!restart && frame.CurrentLap > 1)
				_raceWentGreen = true;
			// An unreadable red value keeps the previous reading, so the rising-edge test is not
			// triggered by gaps.
			if (hasGlobalRed)
				_globalRedWasActive = globalRed;
			// Negative distances are ignored and leave the last good value in place.
			if (hasDistance && distanceTraveled >= 0d)
			{
				_distanceKnown = true;
				_lastDistanceTraveled = distanceTraveled;
			}
			return restart;
		}

		/// <summary>
		/// Tries the configured path first, then each fallback. A fallback equal to the configured
		/// path, ignoring case, is skipped because it already failed. On failure, value is false.
		/// </summary>
		private static bool TryReadBoolean(IPropertyReader properties, string configuredPath, out bool value, params string[] fallbacks)
		{
			if (!string.IsNullOrWhiteSpace(configuredPath) && properties.TryGetBoolean(configuredPath, out value))
				return true;
			for (int i = 0; i < fallbacks.Length; i++)
			{
				if (!string.Equals(configuredPath, fallbacks[i], StringComparison.OrdinalIgnoreCase) && properties.TryGetBoolean(fallbacks[i], out value))
					return true;
			}
			value = false;
			return false;
		}

		/// <summary>
		/// Same lookup order as TryReadBoolean, returning 0 when nothing is readable.
		/// </summary>
		private static bool TryReadDouble(IPropertyReader properties, string configuredPath, out double value, params string[] fallbacks)
		{
			if (!string.IsNullOrWhiteSpace(configuredPath) && properties.TryGetDouble(configuredPath, out value))
				return true;
			for (int i = 0; i < fallbacks.Length; i++)
			{
				if (!string.Equals(configuredPath, fallbacks[i], StringComparison.OrdinalIgnoreCase) && properties.TryGetDouble(fallbacks[i], out value))
					return true;
			}
			value = 0d;
			return false;
		}

		/// <summary>
		/// Configured binding first, then two fixed paths; the first readable one wins.
		/// </summary>
		private static bool TryReadSessionIndex(IPropertyReader properties, ExtendedPropertyBindings bindings, out long value)
		{
			if (!string.IsNullOrWhiteSpace(bindings.AccSessionIndex) && properties.TryGetInt64(bindings.AccSessionIndex, out value))
				return true;
			if (properties.TryGetInt64("DataCorePlugin.GameRawData.Graphics.SessionIndex", out value))
				return true;
			return properties.TryGetInt64("GameRawData.Graphics.SessionIndex", out value);
		}

		/// <summary>
		/// Any session name containing "race" in any case counts; null or blank names do not.
		/// </summary>
		private static bool IsRace(string sessionName)
		{
			return !string.IsNullOrWhiteSpace(sessionName)
				&& sessionName.IndexOf("race", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Only adds flag bits and never clears any. Red is left out entirely when suppressStartRed
		/// is set.
		/// </summary>
		private static void AddGlobalFlags(IPropertyReader properties, ExtendedPropertyBindings bindings, ApexRaceSnapshot result, bool suppressStartRed)
		{
			bool red;
			if (!suppressStartRed && properties.TryGetBoolean(bindings.AccGlobalRed, out red) && red)
				result.Signals |= ApexRaceSignal.Red;
			bool checkered;
			if (properties.TryGetBoolean(bindings.AccGlobalCheckered, out checkered) && checkered)
				result.Signals |= ApexRaceSignal.Checkered;
			bool white;
			if (properties.TryGetBoolean(bindings.AccGlobalWhite, out white) && white)
				result.Signals |= ApexRaceSignal.White;
			bool green;
			if (properties.TryGetBoolean(bindings.AccGlobalGreen, out green) && green)
				result.Signals |= ApexRaceSignal.Green;
		}

		/// <summary>
		/// Sector index 0, 1 or 2 selects yellow flag 1, 2 or 3. A missing reading or an
		/// out-of-range index, such as the -1 default, makes completeSectorData false and returns
		/// false.
		/// </summary>
		private static bool TryRelevantSectorYellow(int sector, IPropertyReader properties, ExtendedPropertyBindings bindings, out bool completeSectorData)
		{
			bool yellow1;
			bool hasSector1 = properties.TryGetBoolean(bindings.AccSectorYellow1, out yellow1);
			bool yellow2;
			bool hasSector2 = properties.TryGetBoolean(bindings.AccSectorYellow2, out yellow2);
			bool yellow3;
			bool hasSector3 = properties.TryGetBoolean(bindings.AccSectorYellow3, out yellow3);
			completeSectorData = hasSector1 && hasSector2 && hasSector3 && sector >= 0 && sector <= 2;
			if (!completeSectorData)
				return false;
			switch (sector)
			{
				case 0:
					return yellow1;
				case 1:
					return yellow2;
				default:
					return yellow3;
			}
		}

		/// <summary>
		/// Sets alerts from a substring match on the flag name and from the penalty code.
		/// Disqualification wins over penalty and clears both Black and Penalty. A plain penalty
		/// replaces Black with Penalty.
		/// </summary>
		private static void AdjustAlerts(TelemetryFrame frame, IPropertyReader properties, PluginSettings settings, ApexRaceSnapshot result)
		{
			if (!settings.RepairPenaltyAlerts)
				return;
			string flagName = frame.FlagName ?? string.Empty;
			bool disqualified = Contains(flagName, "disqual");
			bool penalty = Contains(flagName, "penalty");
			long penaltyCode;
			if (TryGetPenaltyCode(properties, settings.ExtendedProperties.AccPenalty, out penaltyCode) && penaltyCode > 0L)
			{
				if (IsDisqualification(penaltyCode))
					disqualified = true;
				else
					penalty = true;
			}
			if (disqualified)
			{
				result.Signals &= ~(ApexRaceSignal.Black | ApexRaceSignal.Penalty);
				result.Signals |= ApexRaceSignal.Disqualified;
				return;
			}
			if (penalty)
			{
				result.Signals &= ~ApexRaceSignal.Black;
				result.Signals |= ApexRaceSignal.Penalty;
			}
		}

		/// <summary>
		/// Checks the configured path and then four fixed spellings, skipping blank paths. The
		/// first readable value is returned even if it is zero; the caller then ignores codes of
		/// zero or less.
		/// </summary>
		private static bool TryGetPenaltyCode(IPropertyReader properties, string configuredPath, out long value)
		{
			string[] paths = new[]
			{
				configuredPath,
				"DataCorePlugin.GameRawData.Graphics.penalty",
				"DataCorePlugin.GameRawData.Graphics.Penalty",
				"GameRawData.Graphics.penalty",
				"GameRawData.Graphics.Penalty"
			};
			for (int i = 0; i < paths.Length; i++)
			{
				if (!string.IsNullOrWhiteSpace(paths[i]) && properties.TryGetInt64(paths[i], out value))
					return true;
			}
			value = 0L;
			return false;
		}

		/// <summary>
		/// Codes in this set count as disqualification; AdjustAlerts treats every other positive
		/// code as a penalty.
		/// </summary>
		private static bool IsDisqualification(long penaltyCode)
		{
			switch (penaltyCode)
			{
				case 5:
				case 11:
				case 13:
				case 15:
				case 16:
				case 17:
				case 18:
				case 20:
				case 21:
				case 22:
					return true;
				default:
					return false;
			}
		}
	}
}
