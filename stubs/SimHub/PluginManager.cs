// Stand-in for SimHub's plug-in SDK: the host's property store. The host (here the example or
// the tests) sets game property values; plug-ins publish their own with AttachDelegate.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace SimHub.Plugins
{
    public sealed class PluginManager
    {
        private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();
        private readonly ConcurrentDictionary<string, Func<object>> _delegates = new ConcurrentDictionary<string, Func<object>>();

        /// <summary>Where ReadCommonSettings and SaveCommonSettings keep one JSON file per name.</summary>
        public string SettingsFolder { get; set; } = Path.Combine(Environment.CurrentDirectory, "PluginsData", "Common");

        /// <summary>The current value of a property, or null when nothing provides it.</summary>
        public object GetPropertyValue(string propertyName)
        {
            Func<object> read;
            if (_delegates.TryGetValue(propertyName, out read)) return read();
            object value;
            return _values.TryGetValue(propertyName, out value) ? value : null;
        }

        /// <summary>Sets a game property as the host's game reader does.</summary>
        public void SetPropertyValue(string propertyName, object value)
        {
            _values[propertyName] = value;
        }

        internal void AttachDelegate(string propertyName, Func<object> value)
        {
            _delegates[propertyName] = value;
        }
    }
}
