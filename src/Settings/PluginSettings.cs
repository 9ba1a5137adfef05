/*
 * Holds the plugin's persisted switches, port names and tuning values, and raises PropertyChanged
 * through a shared Set helper whenever a bound property actually changes. Numeric setters clamp
 * their input, so out-of-range values never reach the backing fields. Normalize brings loaded
 * settings up to date: it upgrades older SchemaVersion values by forcing newer defaults on,
 * re-applies the clamps, trims the remembered port and replaces a null ExtendedProperties before
 * calling its own Normalize.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace APEX.Motorsport.StartLight.SimHub.Settings
{
    /// <summary>Versioned user settings shared by the UI, telemetry router and device transport.</summary>
    [Serializable]
    public sealed class PluginSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-property with no change notification; Normalize compares the stored value
        /// against older versions before overwriting it with the current one.
        /// </summary>
        public int SchemaVersion { get; set; } = 6;
        public bool AutoDetect { get { return _autoDetect; } set { Set(ref _autoDetect, value); } }
        public string ManualPort { get { return _manualPort; } set { Set(ref _manualPort, value ?? string.Empty); } }
        public bool AutoReconnect { get { return _autoReconnect; } set { Set(ref _autoReconnect, value); } }
        public bool RaceFlags { get { return _raceFlags; } set { Set(ref _raceFlags, value); } }
        public bool StartSync { get { return _startSync; } set { Set(ref _startSync, value); } }
        public bool DerivedStartAc { get { return _derivedStartAc; } set { Set(ref _derivedStartAc, value); } }
        public bool DerivedStartAcc { get { return _derivedStartAcc; } set { Set(ref _derivedStartAcc, value); } }
        public bool PitIntegration { get { return _pitIntegration; } set { Set(ref _pitIntegration, value); } }
        public bool PitWarning { get { return _pitWarning; } set { Set(ref _pitWarning, value); } }
        public bool Spotter { get { return _spotter; } set { Set(ref _spotter, value); } }
        public bool Rain { get { return _rain; } set { Set(ref _rain, value); } }
        public bool RepairPenaltyAlerts { get { return _repairPenaltyAlerts; } set { Set(ref _repairPenaltyAlerts, value); } }
        public bool DebugLogging { get { return _debugLogging; } set { Set(ref _debugLogging, value); } }
        public bool DeveloperMode { get { return _developerMode; } set { Set(ref _developerMode, value); } }
        /// <summary>
        /// Clamping happens before Set, so 300 is stored as 255 and -5 as 0; the double result of
        /// Clamp is cast back to int.
        /// </summary>
        public int GlobalBrightness { get { return _globalBrightness; } set { Set(ref _globalBrightness, (int)Clamp(value, 0, 255)); } }
        /// <summary>
        /// Values outside 0.5 to 5 seconds are pinned to the nearer bound, e.g. 0.2 becomes 0.5.
        /// </summary>
        public double GreenDurationSeconds { get { return _greenDurationSeconds; } set { Set(ref _greenDurationSeconds, Clamp(value, .5, 5)); } }
        /// <summary>
        /// Range is 3 to 120 seconds; 200 becomes 120.
        /// </summary>
        public int TestModeTimeoutSeconds { get { return _testModeTimeoutSeconds; } set { Set(ref _testModeTimeoutSeconds, (int)Clamp(value, 3, 120)); } }

        /// <summary>Remembers the last exact COM port accepted by the APEX identity gate for deterministic startup.</summary>
        public string LastSuccessfulPort { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the bound properties, this raises no PropertyChanged and accepts null, which
        /// Normalize replaces.
        /// </summary>
        public ExtendedPropertyBindings ExtendedProperties { get; set; } = new ExtendedPropertyBindings();

        public event PropertyChangedEventHandler PropertyChanged;

        public void Normalize()
        {
            // The flags are computed before SchemaVersion is overwritten; version 2 gets all three
            // upgrades, version 5 only the auto-connect restore, version 6 none.
            bool addDerivedDefaults = SchemaVersion < 3;
            bool addAutoDefaults = SchemaVersion < 4;
            bool restoreAutoDefaults = SchemaVersion < 6;
            SchemaVersion = 6;
            ManualPort = ManualPort ?? string.Empty;
            // The setter stores whatever it is given, so trimming of the remembered port happens
            // only here.
            LastSuccessfulPort = (LastSuccessfulPort ?? string.Empty).Trim();
            if (addDerivedDefaults) DerivedStartAc = true;
            if (addAutoDefaults) { AutoDetect = true; AutoReconnect = true; }
            // Restore deterministic interactive behaviour for installs that had
            // earlier normalization or binding defaults persisted as false.
            if (restoreAutoDefaults) { AutoDetect = true; AutoReconnect = true; }
            // Self-assignment routes stored values through the clamping setters; values already in
            // range are left alone because Set ignores equal values.
            GlobalBrightness = GlobalBrightness; GreenDurationSeconds = GreenDurationSeconds; TestModeTimeoutSeconds = TestModeTimeoutSeconds;
            if (ExtendedProperties == null) ExtendedProperties = new ExtendedPropertyBindings();
            ExtendedProperties.Normalize();
        }

        /// <summary>
        /// Compares with object.Equals, so an unchanged value raises no event; CallerMemberName
        /// supplies the calling property's name for the notification.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);

        /// <summary>
        /// These initializers are the defaults for a newly constructed instance.
        /// </summary>
        private bool _autoDetect = true, _autoReconnect = true, _raceFlags = true, _startSync = true;
        private bool _derivedStartAc = true, _derivedStartAcc = false, _pitIntegration = true, _pitWarning = true, _spotter = true, _rain = true, _repairPenaltyAlerts = true;
        private bool _debugLogging, _developerMode;
        private string _manualPort = string.Empty;
        private int _globalBrightness = 120, _testModeTimeoutSeconds = 15;
        private double _greenDurationSeconds = 2;
    }
}
