using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using APEX.Motorsport.StartLight.SimHub.Games;
using APEX.Motorsport.StartLight.SimHub.Plugin;
using APEX.Motorsport.StartLight.SimHub.Settings;
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Plugins;
using Xunit;

// The serial tests share /dev/ttyACM0 and all of them time real frames, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace APEX.Motorsport.StartLight.SimHub.Tests
{
    /// <summary>Does SimHub's part: the PluginManager, Init, DataUpdate with game data and properties, End.</summary>
    internal sealed class Host : IDisposable
    {
        public readonly ApexStartLightPlugin Plugin = new ApexStartLightPlugin();
        public readonly PluginManager Manager;
        public readonly string SettingsFolder = Path.Combine(Path.GetTempPath(), "apex-tests", Guid.NewGuid().ToString("N"));
        private readonly GameData _data = new GameData();
        private Thread _pump;
        private volatile bool _pumping;
        private bool _ended;

        /// <summary>Settings given here are stored under ASL_SP_002, older ones under ASL_SP_001, before Init reads them.</summary>
        public Host(PluginSettings settings = null, PluginSettings older = null)
        {
            Directory.CreateDirectory(SettingsFolder);
            if (settings != null) File.WriteAllText(SettingsFile("ASL_SP_002"), JsonConvert.SerializeObject(settings));
            if (older != null) File.WriteAllText(SettingsFile("ASL_SP_001"), JsonConvert.SerializeObject(older));
            Manager = new PluginManager { SettingsFolder = SettingsFolder };
            Plugin.Init(Manager);
        }

        public string SettingsFile(string key) { return Path.Combine(SettingsFolder, key + ".Settings.json"); }
        public object this[string property] { get { return Manager.GetPropertyValue(property); } set { Manager.SetPropertyValue(property, value); } }
        public string State { get { return (string)this["APEX.CurrentState"]; } }

        public void Game(string name, bool running = true)
        {
            _data.GameName = name;
            _data.GameRunning = running;
            _data.NewData = running ? new object() : null;
        }

        public void Frame()
        {
            var data = _data;
            Plugin.DataUpdate(Manager, ref data);
        }

        /// <summary>Calls DataUpdate once, then about every 16 ms on its own thread, as SimHub does.</summary>
        public void Pump()
        {
            Frame();
            _pumping = true;
            _pump = new Thread(() => { while (_pumping) { Frame(); Thread.Sleep(16); } }) { IsBackground = true };
            _pump.Start();
        }

        public void End()
        {
            if (_ended) return;
            _ended = true;
            _pumping = false;
            _pump?.Join();
            Plugin.End(Manager);
        }

        public void Dispose()
        {
            End();
            try { Directory.Delete(SettingsFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>Runs the light's stand-in from stubs/device and keeps every line it received, with the time it came.</summary>
    internal sealed class Light : IDisposable
    {
        private readonly Process _process;
        private readonly List<KeyValuePair<DateTime, string>> _lines = new List<KeyValuePair<DateTime, string>>();

        public Light(string path = "/dev/ttyACM0")
        {
            var start = new ProcessStartInfo("python3", "\"" + Repo.File("stubs/device/apex_light.py") + "\" \"" + path + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add(new KeyValuePair<DateTime, string>(DateTime.UtcNow, e.Data)); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Assert.True(Wait.Until(() => File.Exists(path), 5), "the light's stand-in did not start");
        }

        public string[] Lines { get { lock (_lines) return _lines.Select(x => x.Value).ToArray(); } }
        public int Count { get { lock (_lines) return _lines.Count; } }

        /// <summary>Waits for the line to arrive at or after index from; returns its index.</summary>
        public int WaitFor(string line, double seconds = 8, int from = 0)
        {
            int found = -1;
            Wait.Until(() => (found = Array.IndexOf(Lines, line, Math.Min(from, Count))) >= 0, seconds);
            Assert.True(found >= 0, "the light did not receive " + line + "; it received: " + string.Join(", ", Lines));
            return found;
        }

        public DateTime TimeOf(int index) { lock (_lines) return _lines[index].Key; }
        public void Signal(string name) { Process.Start("kill", "-" + name + " " + _process.Id).WaitForExit(); }

        public void Dispose()
        {
            Signal("CONT");
            Signal("TERM");
            _process.WaitForExit(5000);
        }
    }

    internal static class Wait
    {
        public static bool Until(Func<bool> condition, double seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }

    internal static class Repo
    {
        public static string File(string relative)
        {
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            {
                var candidate = Path.Combine(folder.FullName, relative);
                if (System.IO.File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException(relative);
        }
    }

    /// <summary>Property values for adapter rules tested on frames with their own timestamps.</summary>
    internal sealed class Properties : Dictionary<string, object>, IPropertyReader
    {
        public bool TryGet(string propertyName, out object value) { return TryGetValue(propertyName ?? string.Empty, out value); }
        public bool TryGetBoolean(string propertyName, out bool value) { object raw; value = TryGet(propertyName, out raw) && Convert.ToBoolean(raw); return raw != null; }
        public bool TryGetInt64(string propertyName, out long value) { object raw; value = TryGet(propertyName, out raw) ? Convert.ToInt64(raw) : 0; return raw != null; }
        public bool TryGetDouble(string propertyName, out double value) { object raw; value = TryGet(propertyName, out raw) ? Convert.ToDouble(raw) : 0; return raw != null; }
    }
}
