// Stand-in for the BepInEx mod loader: the plug-in base class and attribute, its paths, the
// main-thread queue, log sources that write one console line each, and a Chainloader that loads a
// plug-in type onto the loader's object so that its Awake runs.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
    {
        private readonly ConcurrentQueue<Task<object?>> _queue = new ConcurrentQueue<Task<object?>>();
        private Thread _mainThread = null!;

        public static ThreadingHelper Instance { get; private set; } = null!;

        public static ISynchronizeInvoke SynchronizingObject => Instance;

        public bool InvokeRequired => Thread.CurrentThread != _mainThread;

        private void Awake()
        {
            Instance = this;
            _mainThread = Thread.CurrentThread;
        }

        // What other threads hand over runs here, on the main thread, once a frame.
        private void Update()
        {
            while (_queue.TryDequeue(out Task<object?>? task))
            {
                task.RunSynchronously();
            }
        }

        public IAsyncResult BeginInvoke(Delegate method, object?[]? args)
        {
            Task<object?> task = new Task<object?>(() => method.DynamicInvoke(args));
            _queue.Enqueue(task);
            return task;
        }

        public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;

        public object? Invoke(Delegate method, object?[]? args) => InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>
        /// Only creates the source here, whereas BepInEx also records each new source in
        /// Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas in BepInEx a source raises a log event that
        /// registered listeners write out.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,11}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject? _managerObject;

        // One loader object holds the threading helper and every plug-in; adding a plug-in runs
        // its Awake.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (_managerObject == null)
            {
                _managerObject = new GameObject("BepInEx_Manager");
                _managerObject.AddComponent<ThreadingHelper>();
            }

            BepInPlugin info = pluginType.GetCustomAttribute<BepInPlugin>()!;
            Logger.CreateLogSource("BepInEx").LogInfo($"Loading [{info.Name} {info.Version}]");
            return (BaseUnityPlugin)_managerObject.AddComponent(pluginType);
        }
    }
}
