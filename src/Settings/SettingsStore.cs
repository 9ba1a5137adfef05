/*
 * Wraps injected load and save delegates so settings are normalized on the way in and out, and
 * failures are logged instead of thrown.
 */
using System;
using APEX.Motorsport.StartLight.SimHub.Diagnostics;

namespace APEX.Motorsport.StartLight.SimHub.Settings
{
    public sealed class SettingsStore
    {
        private readonly Func<PluginSettings> _load;
        private readonly Action<PluginSettings> _save;
        private readonly IPluginLogger _logger;

        public SettingsStore(Func<PluginSettings> load, Action<PluginSettings> save, IPluginLogger logger)
        {
            _load = load;
            _save = save;
            _logger = logger;
        }

        public PluginSettings Load()
        {
            try
            {
                // A missing delegate or a null result falls back to defaults, which are normalized
                // like loaded settings. The catch path returns fresh defaults without calling
                // Normalize.
                var settings = _load?.Invoke() ?? new PluginSettings();
                settings.Normalize();
                return settings;
            }
            catch (Exception ex)
            {
                _logger.Error("Settings were missing or invalid; safe defaults loaded.", ex);
                return new PluginSettings();
            }
        }

        public void Save(PluginSettings settings)
        {
            try
            {
                // Normalize mutates the caller's object before the save. Any failure, including a
                // null settings argument, is logged and swallowed, so the caller cannot tell that
                // nothing was stored.
                settings.Normalize();
                _save?.Invoke(settings);
            }
            catch (Exception ex)
            {
                _logger.Error("Settings could not be saved.", ex);
            }
        }
    }
}
