// Stand-in for BepInEx's plug-in contract (BepInPlugin, BepInProcess, Paths, the IL2CPP BasePlugin):
// the base reads the class's [BepInPlugin] and gives it a log source and its own .cfg file.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        public string ProcessName { get; }
    }

    // The host sets the root (and may set the other folders; by default they sit under the root).
    public static class Paths
    {
        private static string _config, _plugins;

        public static string BepInExRootPath { get; set; }

        public static string ConfigPath
        {
            get => _config ?? Path.Combine(BepInExRootPath, "config");
            set => _config = value;
        }

        public static string PluginPath
        {
            get => _plugins ?? Path.Combine(BepInExRootPath, "plugins");
            set => _plugins = value;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        // A persistent, hidden GameObject holding a T; like the real injector it only takes types
        // Il2Cpp knows (the game's own, or ones registered with ClassInjector).
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (!ClassInjector.IsRegistered(typeof(T)))
                throw new ArgumentException($"{typeof(T).FullName} is not registered in Il2Cpp; call "
                    + $"ClassInjector.RegisterTypeInIl2Cpp<{typeof(T).Name}>() first");
            var go = new GameObject(typeof(T).FullName) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (T)(object)go.AddComponent(typeof(T));
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        public static Coroutine StartCoroutine(this MonoBehaviour self, IEnumerator coroutine) => self.StartCoroutine(coroutine);
    }
}
