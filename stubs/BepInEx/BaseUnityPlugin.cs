// Stand-in for BepInEx's plug-in base and attributes: a plug-in is a MonoBehaviour whose config
// file and log source are named from its [BepInPlugin]; Paths says where BepInEx keeps its files.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;

        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>()
            ?? new BepInPlugin(GetType().Name, GetType().Name, "0.0.0");

        /// <summary>The plug-in's settings, in config/&lt;GUID&gt;.cfg (made on first use).</summary>
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));

        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath { get; private set; } = Path.GetFullPath(Path.Combine("BepInEx", "config"));

        /// <summary>Host only: puts BepInEx's folder at dir (config files in dir/config) and starts a
        /// fresh LogOutput.log there, as a launch does.</summary>
        public static void SetRoot(string dir)
        {
            BepInExRootPath = Path.GetFullPath(dir);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            string log = Path.Combine(BepInExRootPath, "LogOutput.log");
            if (File.Exists(log)) File.Delete(log);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Stand-in for BepInEx's plug-in loader; src/ names its namespace, and the example does
    /// the loading.</summary>
    public static class Chainloader { }
}
