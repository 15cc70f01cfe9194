/*
 * Stand-in for the BepInEx 5 mod loader's plug-in API: the BepInPlugin and BepInDependency
 * attributes, BaseUnityPlugin with its Logger and Info, Paths.PluginPath, and ManualLogSource,
 * which prints to standard output as the loader's console does (Debug lines hidden, as by
 * default). Written for this project's plug-in; it is not the loader's code.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(string location)
        {
            Location = location;
        }

        /// <summary>
        /// The path of the plug-in's DLL.
        /// </summary>
        public string Location { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo(GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder the loader loads plug-ins from: here, the host's own folder.
        /// </summary>
        public static string PluginPath { get; set; } = AppContext.BaseDirectory;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        /// <summary>
        /// Hidden, as the loader's console hides debug lines by default.
        /// </summary>
        public void LogDebug(object data)
        {
        }

        private void Write(string level, object data)
        {
            Console.Out.WriteLine(string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data));
        }
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// The one member of HarmonyX, the Harmony build that the loader ships, that Lib.Harmony lacks.
    /// </summary>
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes every patch made under this instance's ID.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
