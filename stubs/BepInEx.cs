// Replacement for the BepInEx mod loader's library (BepInEx, BepInEx.Configuration): the plug-in
// base class, its attributes and a working config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped here; BepInEx's attribute keeps both as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The config file is BepInEx/config/&lt;GUID&gt;.cfg under the working folder, the GUID
        /// taken from the plug-in's BepInPlugin attribute.</summary>
        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here writes nothing; in BepInEx, setting an entry's value raises
        /// SettingChanged and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> savedValues = new Dictionary<string, string>();
        readonly List<(string section, string key, string description, object defaultValue, Func<object> value)> settings = new List<(string, string, string, object, Func<object>)>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    savedValues[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Takes the key's value from the file when the file has it, else the default, and
        /// writes the file with every bound setting.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (savedValues.TryGetValue(section + "\n" + key, out var text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // Binding the same section and key twice adds a second entry here, where BepInEx
            // returns the existing one.
            settings.Add((section, key, description, defaultValue, () => entry.Value));
            Save();
            return entry;
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (var section in settings.GroupBy(s => s.section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var s in section)
                    text.AppendLine($"## {s.description}").AppendLine($"# Setting type: {s.defaultValue.GetType().Name}")
                        .AppendLine($"# Default value: {Format(s.defaultValue)}").AppendLine($"{s.key} = {Format(s.value())}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static string Format(object value) => value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
