// Stand-in for the BepInEx mod loader's API, with only the members that the plugin calls.
// It is not BepInEx: the host program is not rebuilt here.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        /// <summary>
        /// In this stub, each entry goes straight to the console; BepInEx's ManualLogSource passes
        /// each entry to its registered log listeners instead.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info:" + _name + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + _name + "] " + data); }
    }
}
