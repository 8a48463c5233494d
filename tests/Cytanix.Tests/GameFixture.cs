/*
 * Boots the program a single time for every test class in the "Game" collection and gathers every
 * line from both the plugin logger and the Unity debug log as "level|source|text" strings. Tests
 * call LogMark before an action and LogSince afterwards to read only the lines that action
 * produced. The booted game, its players and its object database are shared by all tests, so the
 * assembly attribute makes the tests run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Cytanix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cytanix.Tests
{
    /// <summary>Boots the program once, as the example does, and records what is logged.</summary>
    public sealed class GameFixture
    {
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "cytanix-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();
        public readonly Player LocalPlayer;

        public GameFixture()
        {
            // The lock guards the list that LogMark and LogSince read.
            Logger.LogWritten += (source, level, text) => { lock (Log) Log.Add($"{level}|{source.SourceName}|{text}"); };
            UnityEngine.Debug.Logged += (text, type) => { lock (Log) Log.Add($"{type}|Unity|{text}"); };
            LocalPlayer = Program.Boot(ConfigFolder);
        }

        public CytanixPlugin Plugin => (CytanixPlugin)Chainloader.PluginInfos["Norvalio.Cytanix"].Instance;
        public string ConfigPath => Path.Combine(ConfigFolder, "Norvalio.Cytanix.cfg");

        /// <summary>A world load: the game's object database wakes again with the items it holds.</summary>
        public static void WakeObjectDB()
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject("ObjectDB");
            // Unity holds back Awake on a component added to an inactive object until the object
            // is activated, so the new ObjectDB wakes with the copied items already in m_items.
            go.SetActive(false);
            go.AddComponent<ObjectDB>().m_items.AddRange(ObjectDB.instance.m_items);
            go.SetActive(true);
        }

        public List<string> LogSince(int mark) { lock (Log) return Log.Skip(mark).ToList(); }
        public int LogMark() { lock (Log) return Log.Count; }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
