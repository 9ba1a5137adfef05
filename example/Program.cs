using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using APEX.Motorsport.StartLight.SimHub.Plugin;
using GameReaderCommon;
using SimHub.Plugins;

namespace APEX.Motorsport.StartLight.SimHub.Example
{
    /// <summary>
    /// Does SimHub's part on a machine without SimHub: creates the host's PluginManager and the
    /// plug-in, calls Init, then DataUpdate about every 16 ms with game data and property values
    /// from a telemetry script, then End. Each change of the plug-in's APEX.CurrentState,
    /// APEX.LastCommand and APEX.DeviceConnected is printed with the elapsed time.
    /// </summary>
    internal static class Program
    {
        private static readonly string[] Watched = { "APEX.CurrentState", "APEX.LastCommand", "APEX.DeviceConnected" };

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ApexHostExample.exe <telemetry script>");
                return 2;
            }
            var script = ReadScript(args[0]);
            var manager = new PluginManager();
            var plugin = new ApexStartLightPlugin();
            var data = new GameData();
            var shown = new Dictionary<string, string>();
            plugin.Init(manager);
            // The run ends one second after the last line's time.
            double end = (script.Count == 0 ? 0 : script[script.Count - 1].Key) + 1;
            var clock = Stopwatch.StartNew();
            int next = 0;
            while (clock.Elapsed.TotalSeconds < end)
            {
                // Every line whose time has come is applied; its values hold until set again.
                for (; next < script.Count && script[next].Key <= clock.Elapsed.TotalSeconds; next++)
                {
                    foreach (var pair in script[next].Value) Apply(manager, data, pair.Key, pair.Value);
                }
                data.NewData = data.GameRunning ? new object() : null;
                plugin.DataUpdate(manager, ref data);
                foreach (var name in Watched)
                {
                    string value = Convert.ToString(manager.GetPropertyValue(name), CultureInfo.InvariantCulture);
                    string previous;
                    if (shown.TryGetValue(name, out previous) && previous == value) continue;
                    shown[name] = value;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,7:0.000}s  {1} = {2}", clock.Elapsed.TotalSeconds, name, value));
                }
                Thread.Sleep(16);
            }
            plugin.End(manager);
            return 0;
        }

        /// <summary>
        /// Blank lines and lines starting with # are skipped; every other line is a time in seconds
        /// followed by NAME=VALUE pairs.
        /// </summary>
        private static List<KeyValuePair<double, List<KeyValuePair<string, object>>>> ReadScript(string path)
        {
            var lines = new List<KeyValuePair<double, List<KeyValuePair<string, object>>>>();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var values = new List<KeyValuePair<string, object>>();
                for (int i = 1; i < parts.Length; i++)
                {
                    int equals = parts[i].IndexOf('=');
                    if (equals <= 0) throw new FormatException("Expected NAME=VALUE in: " + raw);
                    values.Add(new KeyValuePair<string, object>(parts[i].Substring(0, equals), ParseValue(parts[i].Substring(equals + 1))));
                }
                lines.Add(new KeyValuePair<double, List<KeyValuePair<string, object>>>(double.Parse(parts[0], CultureInfo.InvariantCulture), values));
            }
            lines.Sort((a, b) => a.Key.CompareTo(b.Key));
            return lines;
        }

        private static object ParseValue(string text)
        {
            bool flag;
            if (bool.TryParse(text, out flag)) return flag;
            long whole;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole)) return whole;
            double number;
            if (text.Contains(".") && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            return text;
        }

        private static void Apply(PluginManager manager, GameData data, string name, object value)
        {
            if (name == "GameName") data.GameName = Convert.ToString(value, CultureInfo.InvariantCulture);
            else if (name == "GameRunning") data.GameRunning = value is bool && (bool)value;
            else manager.SetPropertyValue(name, value);
        }
    }
}
