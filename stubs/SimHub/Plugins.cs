// Stand-in for SimHub's plug-in SDK: the plug-in interfaces, attributes and helper extensions
// the plug-in calls, with only the members it uses.
using System;
using System.IO;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    /// <summary>
    /// Declares LeftMenuTitle only: Mono has no WPF, and a class whose interface names a WPF type
    /// (the settings control, the menu icon) does not load there. The plug-in keeps those members
    /// on its own class.
    /// </summary>
    public interface IWPFSettingsV2
    {
        string LeftMenuTitle { get; }
    }

    // The host reads these attributes when it lists plug-ins; nothing here does.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { }
    }

    public static class PluginExtensions
    {
        /// <summary>Reads the named settings object from its JSON file, or returns the default's value when there is none.</summary>
        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> defaultValue)
        {
            string path = SettingsPath(plugin, settingsName);
            if (!File.Exists(path)) return defaultValue();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T value)
        {
            string path = SettingsPath(plugin, settingsName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        /// <summary>Makes the value readable through PluginManager.GetPropertyValue under the given name.</summary>
        public static void AttachDelegate<T>(this IPlugin plugin, string propertyName, Func<T> value)
        {
            plugin.PluginManager.AttachDelegate(propertyName, () => value());
        }

        private static string SettingsPath(IPlugin plugin, string settingsName)
        {
            return Path.Combine(plugin.PluginManager.SettingsFolder, settingsName + ".json");
        }
    }
}
