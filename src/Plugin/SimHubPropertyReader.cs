/*
 * Adapts SimHub's PluginManager property lookup to IPropertyReader. TryGet fetches a raw value by
 * name, and the typed readers convert it, returning false instead of throwing on bad conversions.
 * Read builds a TelemetryFrame from DataCorePlugin.GameData properties, falling back to defaults
 * for missing values. SetManager has to be called first; until then every lookup returns false.
 */
using System;
using System.Globalization;
using APEX.Motorsport.StartLight.SimHub.Games;

namespace APEX.Motorsport.StartLight.SimHub.Plugin
{
	internal sealed class SimHubPropertyReader : IPropertyReader
	{
		private const string GameDataPrefix = "DataCorePlugin.GameData.";

		/// <summary>
		/// Null until SetManager runs; TryGet returns false while it is null.
		/// </summary>
		private global::SimHub.Plugins.PluginManager _manager;

		public void SetManager(global::SimHub.Plugins.PluginManager manager)
		{
			_manager = manager;
		}

		public TelemetryFrame Read(ref global::GameReaderCommon.GameData data)
		{
			bool pitLimiterOn;
			// The limiter counts as available only if its property can be read. When it cannot,
			// PitLimiterOn is false.
			bool pitLimiterAvailable = TryGetBoolean(GameDataPrefix + "PitLimiterOn", out pitLimiterOn);
			// TelemetryActive also needs a new-data object. A missing lap gives 0, and a missing
			// sector gives -1, an out-of-range index.
			return new TelemetryFrame
			{
				TimestampUtc = DateTime.UtcNow,
				GameRunning = data.GameRunning,
				TelemetryActive = data.GameRunning && data.NewData != null,
				GameName = data.GameName ?? string.Empty,
				SessionName = String("SessionTypeName"),
				FlagName = String("Flag_Name"),
				SpeedKmh = Double("SpeedKmh"),
				CurrentLap = Int("CurrentLap", 0),
				CurrentSectorIndex = Int("CurrentSectorIndex", -1),
				IsInPit = Boolean("IsInPit"),
				IsInPitLane = Boolean("IsInPitLane"),
				ReplayMode = Boolean("ReplayMode"),
				FlagGreen = Boolean("Flag_Green"),
				FlagYellow = Boolean("Flag_Yellow"),
				FlagBlue = Boolean("Flag_Blue"),
				FlagWhite = Boolean("Flag_White"),
				FlagCheckered = Boolean("Flag_Checkered"),
				FlagBlack = Boolean("Flag_Black"),
				FlagOrange = Boolean("Flag_Orange"),
				PitLimiterAvailable = pitLimiterAvailable,
				PitLimiterOn = pitLimiterOn
			};
		}

		/// <summary>
		/// Any exception from the lookup is swallowed, and a null value counts as missing.
		/// </summary>
		public bool TryGet(string propertyName, out object value)
		{
			value = null;
			if (_manager == null || string.IsNullOrWhiteSpace(propertyName))
				return false;
			try
			{
				value = _manager.GetPropertyValue(propertyName);
				return value != null;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Booleans pass through. Strings try "true"/"false" first, then an invariant-culture
		/// number where nonzero means true, so "0.0" is false and "1" is true. Other types are
		/// converted to double and tested for nonzero.
		/// </summary>
		public bool TryGetBoolean(string propertyName, out bool value)
		{
			value = false;
			object raw;
			if (!TryGet(propertyName, out raw))
				return false;
			try
			{
				if (raw is bool)
				{
					value = (bool)raw;
					return true;
				}
				string text = raw as string;
				if (text != null)
				{
					bool parsed;
					if (bool.TryParse(text, out parsed))
					{
						value = parsed;
						return true;
					}
					double number;
					if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
					{
						value = Math.Abs(number) > double.Epsilon;
						return true;
					}
					return false;
				}
				value = Math.Abs(Convert.ToDouble(raw, CultureInfo.InvariantCulture)) > double.Epsilon;
				return true;
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				return false;
			}
		}

		public bool TryGetInt64(string propertyName, out long value)
		{
			value = 0L;
			object raw;
			if (!TryGet(propertyName, out raw))
				return false;
			try
			{
				if (raw is uint)
				{
					value = (uint)raw;
					return true;
				}
				string text = raw as string;
				if (text != null)
				{
					if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
						return true;
					uint unsignedValue;
					if (uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out unsignedValue))
					{
						value = unsignedValue;
						return true;
					}
					return false;
				}
				// Other types go through Convert, so fractional values are rounded (2.7 becomes
				// 3); out-of-range values overflow and return false.
				value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
				return true;
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				return false;
			}
		}

		public bool TryGetDouble(string propertyName, out double value)
		{
			value = 0d;
			object raw;
			if (!TryGet(propertyName, out raw))
				return false;
			try
			{
				value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
				// NaN counts as unreadable, and value is still set to NaN.
				return !double.IsNaN(value);
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				return false;
			}
		}

		/// <summary>
		/// Missing properties and null conversions both yield an empty string.
		/// </summary>
		private string String(string name)
		{
			object raw;
			if (!TryGet(GameDataPrefix + name, out raw))
				return string.Empty;
			return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
		}

		private bool Boolean(string name)
		{
			bool value;
			return TryGetBoolean(GameDataPrefix + name, out value) && value;
		}

		private double Double(string name)
		{
			double value;
			if (!TryGetDouble(GameDataPrefix + name, out value))
				return 0d;
			return value;
		}

		private int Int(string name, int fallback = 0)
		{
			long value;
			// Values outside the int range return the fallback, e.g. 3000000000 gives the default.
			if (!TryGetInt64(GameDataPrefix + name, out value) || value > int.MaxValue || value < int.MinValue)
				return fallback;
			return (int)value;
		}
	}
}
