// Stand-in for the mod loader's API (namespaces BepInEx and BepInEx.Configuration): a small working
// replacement, written from what the plugin calls. Settings live in memory, the log goes to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin(string GUID, string Name, string Version) : Attribute
  {
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public string Version { get; } = Version;
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class BepInProcess(string ProcessName) : Attribute
  {
    public string ProcessName { get; } = ProcessName;
  }

  public class PluginInfo
  {
    /// <summary>Path of the plugin's dll.</summary>
    public string Location { get; internal set; }
  }

  public class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      // A class without BepInPlugin gets its type name here, whereas BepInEx refuses to create a
      // plugin that lacks the attribute.
      string name = GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name;
      Logger = new ManualLogSource(name);
      Info = new PluginInfo { Location = GetType().Assembly.Location };
    }

    public ConfigFile Config { get; } = new();
    protected ManualLogSource Logger { get; }
    public PluginInfo Info { get; }
  }
}

namespace BepInEx.Logging
{
  public class ManualLogSource(string sourceName)
  {
    /// <summary>
    /// Messages print straight to the console; BepInEx hands them to its log listeners instead.
    /// </summary>
    public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{sourceName}] {data}");
    public void LogError(object data) => System.Console.WriteLine($"[Error  :{sourceName}] {data}");
  }
}

namespace BepInEx.Configuration
{
  public abstract class AcceptableValueBase
  {
    public abstract object Clamp(object value);
  }

  public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
  {
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;

    public override object Clamp(object value)
      => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
  }

  public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
  {
    public string Description { get; } = description;
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    public object[] Tags { get; } = tags;
  }

  public abstract class ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
  {
    public string Section { get; } = section;
    public string Key { get; } = key;
    public object DefaultValue { get; } = defaultValue;
    public ConfigDescription Description { get; } = description;
    public abstract object BoxedValue { get; set; }
  }

  /// <summary>Keeps its value inside the description's range and raises SettingChanged when it changes.</summary>
  public sealed class ConfigEntry<T> : ConfigEntryBase
  {
    private T _value;

    internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
      : base(section, key, defaultValue, description)
      => _value = Clamped(defaultValue);

    public event EventHandler SettingChanged;

    public T Value
    {
      get => _value;
      set
      {
        value = Clamped(value);
        if (EqualityComparer<T>.Default.Equals(value, _value)) return;
        _value = value;
        SettingChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }

    private T Clamped(T value) => Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
  }

  /// <summary>The plugin's settings, in the order they were bound.</summary>
  public class ConfigFile
  {
    public List<ConfigEntryBase> Entries { get; } = [];

    /// <summary>The entry of that section and key, created with its default the first time.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
      if (Entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> found) return found;
      ConfigEntry<T> entry = new(section, key, defaultValue, configDescription);
      Entries.Add(entry);
      return entry;
    }
  }
}
