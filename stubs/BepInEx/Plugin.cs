// Stand-in for the BepInEx mod loader: BaseUnityPlugin, the BepInPlugin attribute, Paths, ThreadingHelper
// and a loader (Chainloader) that creates the plug-ins of an assembly the way the real loader does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            Info = new PluginInfo { Instance = this, Location = GetType().Assembly.Location };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class ThreadingHelper
    {
        private static readonly MainThreadQueue s_queue = new MainThreadQueue();

        /// <summary>Runs the calls queued to it on the host loop, after the step's invokes.</summary>
        public static ISynchronizeInvoke SynchronizingObject => s_queue;

        private sealed class MainThreadQueue : ISynchronizeInvoke
        {
            private readonly Queue<(Delegate method, object[] args, Done result)> m_queue = new Queue<(Delegate, object[], Done)>();

            public MainThreadQueue() { HostLoop.AfterInvokes += Drain; }

            /// <summary>
            /// This is always true here, so even calls made on the host loop's own thread are
            /// queued; in BepInEx it is true only off Unity's main thread.
            /// </summary>
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Done result = new Done();
                lock (m_queue) m_queue.Enqueue((method, args, result));
                return result;
            }

            public object EndInvoke(IAsyncResult result) { ((Done)result).AsyncWaitHandle.WaitOne(); return ((Done)result).Value; }

            public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));

            private void Drain()
            {
                while (true)
                {
                    (Delegate method, object[] args, Done result) item;
                    lock (m_queue)
                    {
                        if (m_queue.Count == 0) return;
                        item = m_queue.Dequeue();
                    }
                    try { item.result.Value = item.method.DynamicInvoke(item.args); }
                    catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                    item.result.Complete();
                }
            }
        }

        private sealed class Done : IAsyncResult
        {
            private readonly ManualResetEvent m_event = new ManualResetEvent(false);
            public object Value;
            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => m_event;
            public bool CompletedSynchronously => false;
            public bool IsCompleted { get; private set; }
            public void Complete() { IsCompleted = true; m_event.Set(); }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject s_managerObject;

        /// <summary>Creates every plug-in class of the assembly on the manager object, so that their Awake runs.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            s_managerObject ??= new GameObject("BepInEx_Manager");
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            // Plug-ins are created in the order GetTypes returns them. The BepInEx loader instead
            // scans the plug-in folder, sorts plug-ins by their declared dependencies and skips
            // incompatible ones, which this stub does not.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                Logger.LogSource.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                loaded.Add((BaseUnityPlugin)s_managerObject.AddComponent(type));
            }
            return loaded;
        }
    }
}
