/*
 * Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration), which cannot be had
 * here: the plug-in attribute and base class, a config file of plain "Key = Value" lines under
 * [Section] headers, keyboard shortcuts, and the loader's own part, which adds every plug-in
 * class of an assembly to a new GameObject. Paths.ConfigPath is where the config files go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }
    }

    public static class Paths
    {
        public static string ConfigPath = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
        }
    }

    public static class Chainloader
    {
        // Each [BepInPlugin] class of the assembly goes on a GameObject of its own; Awake runs.
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            return assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin)))
                .Select(t => (BaseUnityPlugin)new GameObject(t.FullName).AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        public ConfigFile(string path) { this.path = path; }

        // The value the file holds for section/key; else the default goes into the file under its
        // description, so a user can find and edit it. A value that cannot be read gives the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int at = lines.IndexOf("[" + section + "]");
            int end = at < 0 ? -1 : lines.FindIndex(at + 1, l => l.StartsWith("["));
            if (end < 0) end = lines.Count;
            string line = at < 0 ? null : lines.Skip(at + 1).Take(end - at - 1).FirstOrDefault(l => l.Split('=')[0].Trim() == key);
            if (line != null)
            {
                // Keyboard shortcuts are the only kind of setting this stand-in reads.
                try { return new ConfigEntry<T> { Value = (T)(object)KeyboardShortcut.Deserialize(line.Substring(line.IndexOf('=') + 1)) }; }
                catch (Exception) { return new ConfigEntry<T> { Value = defaultValue }; }
            }
            if (at < 0) lines.Add("[" + section + "]");
            lines.InsertRange(at < 0 ? lines.Count : end, new[] { "# " + description, key + " = " + defaultValue, "" });
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        // The main key went down this frame while every modifier is held.
        public bool IsDown() { return Input.GetKeyDown(MainKey) && modifiers.All(Input.GetKey); }

        // Written as "C + LeftAlt": the main key, then the modifiers.
        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(modifiers)); }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
