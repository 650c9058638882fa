// Stand-in for the BepInEx mod loader: plug-in attribute and base class, config path, log source, and the loader that adds each plug-in to one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        private static string configPath;

        /// <summary>The config folder: BepInEx/config under the working folder unless set; created when missing.</summary>
        public static string ConfigPath
        {
            get
            {
                string path = configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                Directory.CreateDirectory(path);
                return path;
            }
            // This stub lets any caller set the config folder; in BepInEx ConfigPath has no public
            // setter.
            set { configPath = value; }
        }
    }

    namespace Bootstrap
    {
        /// <summary>Loads every plug-in DLL in a folder and adds each [BepInPlugin] type to one DontDestroyOnLoad manager object.</summary>
        public static class Chainloader
        {
            public static GameObject ManagerObject { get; private set; }

            /// <summary>
            /// Adds plug-ins in file and type order, with no dependency sorting and no skipping of
            /// duplicate GUIDs, both of which the real BepInEx chainloader does.
            /// </summary>
            public static void LoadPlugins(string folder)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                ManualLogSource log = new ManualLogSource("BepInEx");
                if (!Directory.Exists(folder)) { log.LogWarning("Plug-in folder not found: " + folder); return; }
                foreach (string dll in Directory.GetFiles(folder, "*.dll"))
                {
                    Type[] types;
                    try { types = Assembly.LoadFrom(dll).GetTypes(); }
                    catch (Exception ex) { log.LogDebug("Skipped " + Path.GetFileName(dll) + ": " + ex.Message); continue; }
                    foreach (Type type in types)
                    {
                        BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                        if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                        log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                        ManagerObject.AddComponent(type);
                    }
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        /// <summary>Every line logged, for whoever listens (the console prints all but Debug).</summary>
        public static event Action<LogLevel, string, string> Logged;

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = Convert.ToString(data);
            if (level != LogLevel.Debug) Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + text);
            Action<LogLevel, string, string> handler = Logged;
            if (handler != null) handler(level, SourceName, text);
        }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}
