/*
 * xUnit tests that share one GameFixture and check the plugin's startup, configuration, skills,
 * compatibility report, keyboard shortcuts and missing-script reporting. The tests advance the
 * game by calling HostLoop.Step or Steps, and they read the log between LogMark and LogSince. They
 * share the config file on disk and the "Lock Configuration" entry. Tests that change the entry
 * set it back to On at the end, and the test that writes an unreadable value saves the file
 * afterwards, so that later tests find the text "Lock Configuration = On" that they replace.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Xunit;
using Toggle = Cytanix.CytanixPlugin.Toggle;

namespace Cytanix.Tests
{
    /// <summary>
    /// Being in the "Game" collection gives every test the same GameFixture, and xUnit runs them
    /// one after another rather than in parallel.
    /// </summary>
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Fails the calling test if the plugin has no Toggle entry at "1 - General" / "Lock
        /// Configuration". It returns the live entry, so setting its Value runs the plugin's
        /// handlers.
        /// </summary>
        private ConfigEntry<Toggle> LockEntry()
        {
            Assert.True(_game.Plugin.Config.TryGetEntry("1 - General", "Lock Configuration", out ConfigEntry<Toggle> entry));
            return entry;
        }

        /// <summary>
        /// The field is static, so reflection reads it with a null instance.
        /// </summary>
        private static ConfigSync PluginConfigSync() => (ConfigSync)AccessTools.Field(typeof(CytanixPlugin), "ConfigSync").GetValue(null);

        /// <summary>
        /// Checks the condition first, then sleeps 20 ms and steps, at most 250 times (about 5
        /// seconds). It returns quietly on timeout, so callers assert afterwards.
        /// </summary>
        private static void StepUntil(Func<bool> condition)
        {
            for (int i = 0; i < 250 && !condition(); i++) { Thread.Sleep(20); HostLoop.Step(); }
        }

        [Fact]
        public void Start_LoadsThroughTheLoader_WritesTheSyncedLockEntry_AndPatches()
        {
            Assert.IsType<CytanixPlugin>(BepInEx.Bootstrap.Chainloader.PluginInfos["Norvalio.Cytanix"].Instance);
            string cfg = File.ReadAllText(_game.ConfigPath);
            Assert.Contains("[1 - General]", cfg);
            Assert.Contains("[Synced with Server]", cfg);
            Assert.Contains("Lock Configuration = ", cfg);
            // The Start postfix must carry the plugin's Harmony ID, which is also its GUID at the
            // chainloader lookup above.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(FejdStartup), "Start"));
            Assert.Contains(patches.Postfixes, p => p.owner == "Norvalio.Cytanix");
        }

        [Fact]
        public void ConfigHotReload_EditOnDiskChangesTheValue_DeletedFileKeepsIt()
        {
            ConfigEntry<Toggle> entry = LockEntry();
            // Setting On first makes the file hold "Lock Configuration = On", which is the text
            // the Replace below must find.
            entry.Value = Toggle.On;
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            File.WriteAllText(_game.ConfigPath, File.ReadAllText(_game.ConfigPath).Replace("Lock Configuration = On", "Lock Configuration = Off"));
            // The entry only changes once a stepped frame has noticed the edit on disk.
            StepUntil(() => entry.Value == Toggle.Off);
            Assert.Equal(Toggle.Off, entry.Value);

            // Deleting the file must not reset the entry to its default, even after five frames.
            File.Delete(_game.ConfigPath);
            HostLoop.Steps(5);
            Assert.Equal(Toggle.Off, entry.Value);
            entry.Value = Toggle.On;
        }

        [Fact]
        public void ConfigHotReload_UnreadableValueKeepsTheEntry()
        {
            ConfigEntry<Toggle> entry = LockEntry();
            entry.Value = Toggle.On;
            // "Maybe" is not a Toggle name, so the reload must leave the entry at On.
            File.WriteAllText(_game.ConfigPath, File.ReadAllText(_game.ConfigPath).Replace("Lock Configuration = On", "Lock Configuration = Maybe"));
            int mark = _game.LogMark();
            // Waits for the reload pass's log line, so the assertion runs after the bad value has
            // been read and not before.
            StepUntil(() => _game.LogSince(mark).Any(l => l.Contains("ReadConfigValues called")));
            Assert.Equal(Toggle.On, entry.Value);
            // Rewrites the file from the current values, which replaces the unreadable text for
            // later tests.
            _game.Plugin.Config.Save();
        }

        [Fact]
        public void ConfigLock_FollowsTheLockEntry_AlsoForAdditionalSyncs()
        {
            ConfigEntry<Toggle> entry = LockEntry();
            entry.Value = Toggle.On;
            ConfigSync shared = new ConfigSync("other.mod");
            LockOnly plain = new LockOnly();
            // Registration applies the current lock state straight away, which the IsLocked check
            // below confirms for the plain object. The duplicate and null registrations must not
            // throw.
            CytanixPlugin.RegisterAdditionalConfigSync(shared);
            CytanixPlugin.RegisterAdditionalConfigSync(plain);
            CytanixPlugin.RegisterAdditionalConfigSync(plain);
            CytanixPlugin.RegisterAdditionalConfigSync(null);
            Assert.True(plain.IsLocked);
            // Counting sets from here shows that one change of the entry assigns the plain object
            // exactly once, even though it was registered twice.
            int sets = plain.Sets;

            entry.Value = Toggle.Off;
            Assert.False(PluginConfigSync().IsLocked);
            Assert.False(shared.IsLocked);
            Assert.False(plain.IsLocked);
            Assert.Equal(sets + 1, plain.Sets);

            entry.Value = Toggle.On;
            Assert.True(PluginConfigSync().IsLocked);
            Assert.True(shared.IsLocked);
            Assert.True(plain.IsLocked);
        }

        /// <summary>A sync instance that cannot take the shared locking entry, only a lock flag.</summary>
        private class LockOnly
        {
            private bool _locked;
            public int Sets;
            /// <summary>
            /// Sets counts every assignment, including ones that keep the same value.
            /// </summary>
            public bool IsLocked { get => _locked; set { _locked = value; Sets++; } }
        }

        [Fact]
        public void ConfigSavedOnShutdown_DestroyingThePluginWritesTheCurrentValues()
        {
            CytanixPlugin plugin = _game.Plugin;
            ConfigEntry<Toggle> entry = LockEntry();
            // With auto-save off and the file deleted, the Off value can only reach disk through
            // the save on shutdown.
            plugin.Config.SaveOnConfigSet = false;
            entry.Value = Toggle.Off;
            File.Delete(_game.ConfigPath);

            UnityEngine.Object.Destroy(plugin);
            // Destroy takes effect at the end of a frame, so a step is needed before the file
            // exists.
            HostLoop.Step();

            Assert.Contains("Lock Configuration = Off", File.ReadAllText(_game.ConfigPath));
            plugin.Config.SaveOnConfigSet = true;
            entry.Value = Toggle.On;
        }

        [Fact]
        public void Skills_FactorGrowsWithTraining_AndNamesAreLocalised()
        {
            // Uses a fresh player from the title screen prefab. It starts with zero piloting
            // training, so the factor below is 0.
            Player player = UnityEngine.Object.Instantiate(FejdStartup.instance.m_playerPrefab).GetComponent<Player>();
            Assert.Equal(0f, PilotingSkill.Factor(null));
            Assert.Equal(0f, JetpackSkill.Factor(null));
            Assert.Equal(0f, PilotingSkill.Factor(player));

            // Ten training calls must lift each factor to at least 0.01.
            for (int i = 0; i < 10; i++) PilotingSkill.Train(player);
            for (int i = 0; i < 10; i++) JetpackSkill.Train(player);
            Assert.InRange(PilotingSkill.Factor(player), 0.01f, 1f);
            Assert.InRange(JetpackSkill.Factor(player), 0.01f, 1f);

            // A level of 150 must give exactly 1, the top of the checked range.
            player.GetSkills().GetSkill(SkillManager.Skill.FromName(PilotingSkill.Id)).m_level = 150f;
            Assert.Equal(1f, PilotingSkill.Factor(player));

            // Skill names are localised under "$skill_" plus the skill's numeric value, with
            // "_description" appended for the description.
            int key = (int)SkillManager.Skill.FromName(JetpackSkill.Id);
            Assert.Equal("Jetpack proficiency", Localization.instance.Localize($"$skill_{key}"));
            Localization.instance.SetLanguage("Spanish");
            try
            {
                Assert.Equal("Propulsión", Localization.instance.Localize($"$skill_{key}"));
                Assert.StartsWith("Mejora al desplazarte pilotando", Localization.instance.Localize($"$skill_{(int)SkillManager.Skill.FromName(PilotingSkill.Id)}_description"));
            }
            finally { Localization.instance.SetLanguage("English"); }
            UnityEngine.Object.Destroy(player.gameObject);
        }

        /// <summary>
        /// Empty postfix that another Harmony ID attaches, so the report has foreign patches to
        /// list.
        /// </summary>
        private static void ForeignPostfix() { }

        [Fact]
        public void CompatibilityReport_ListsPatchesOnTheFirstStartOnly()
        {
            Harmony other = new Harmony("other.addon");
            other.Patch(AccessTools.Method(typeof(PieceTable), nameof(PieceTable.UpdateAvailable)), postfix: new HarmonyMethod(typeof(StartTests), nameof(ForeignPostfix)));
            other.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.FindAmmo)), postfix: new HarmonyMethod(typeof(StartTests), nameof(ForeignPostfix)));
            try
            {
                // A new session: the report has not run yet.
                AccessTools.Field(typeof(GameCompatibilityDiagnostics), "_reported").SetValue(null, false);
                int mark = _game.LogMark();
                GameObject title = new GameObject("FejdStartup");
                // The new FejdStartup runs Start on the next step, and the plugin's postfix there
                // writes the report.
                title.AddComponent<FejdStartup>();
                HostLoop.Step();
                var lines = _game.LogSince(mark).Where(l => l.Contains("[Compatibility]")).ToList();
                // Each report line names the method, then the owner, the patch method and its
                // assembly.
                Assert.Contains(lines, l => l.Contains("PieceTable.UpdateAvailable: owner=other.addon;") && l.Contains("ForeignPostfix") && l.Contains("assembly=Cytanix.Tests"));
                Assert.Contains(lines, l => l.Contains("Attack.FindAmmo: owner=other.addon;"));

                mark = _game.LogMark();
                UnityEngine.Object.Destroy(title);
                // The flag is now set, so a second title screen in the same session must log no
                // report lines.
                new GameObject("FejdStartup").AddComponent<FejdStartup>();
                HostLoop.Step();
                Assert.DoesNotContain(_game.LogSince(mark), l => l.Contains("[Compatibility]"));
            }
            finally { other.UnpatchAll("other.addon"); }
        }

        [Fact]
        public void KeyboardShortcut_NeedsEveryModifier_AndNoneNeverFires()
        {
            // F is the main key; LeftShift and LeftControl are modifiers that must all be held.
            KeyboardShortcut shortcut = new KeyboardShortcut(KeyCode.F, KeyCode.LeftShift, KeyCode.LeftControl);
            try
            {
                // Without LeftControl, pressing F is neither a press nor a hold.
                HostLoop.Press(KeyCode.F);
                HostLoop.Press(KeyCode.LeftShift);
                HostLoop.Step();
                Assert.False(shortcut.IsKeyDown());
                Assert.False(shortcut.IsKeyHeld());

                // Releasing F and pressing it again after LeftControl is down makes F go down on a
                // frame where both modifiers are held.
                HostLoop.Release(KeyCode.F);
                HostLoop.Press(KeyCode.LeftControl);
                HostLoop.Step();
                HostLoop.Press(KeyCode.F);
                HostLoop.Step();
                Assert.True(shortcut.IsKeyDown());
                Assert.True(shortcut.IsKeyHeld());
                // IsKeyDown holds for one frame only, while IsKeyHeld stays true as long as the
                // keys stay down.
                HostLoop.Step();
                Assert.False(shortcut.IsKeyDown());
                Assert.True(shortcut.IsKeyHeld());

                // A shortcut whose main key is None never reports down or held.
                Assert.False(new KeyboardShortcut(KeyCode.None).IsKeyDown());
                Assert.False(KeyboardShortcut.Empty.IsKeyHeld());
            }
            finally { HostLoop.ReleaseAll(); HostLoop.Step(); }
        }

        [Fact]
        public void MissingScripts_AreLoggedOncePerSourcePathAndIndex()
        {
            // Hull has one component that cannot be resolved. Seat has ItemDrop and then one such
            // component, and it becomes Hull's child, so its path is "Hull/Seat".
            AssetBundle bundle = AssetBundle.LoadFromMemory(Encoding.UTF8.GetBytes("GameObject Hull NoSuchScript\nGameObject Seat ItemDrop NoSuchScript\n"));
            GameObject hull = bundle.LoadAsset<GameObject>("Hull");
            GameObject seat = bundle.LoadAsset<GameObject>("Seat");
            seat.transform.SetParent(hull.transform);

            int mark = _game.LogMark();
            // The repeat with the same source must log nothing new, a different source logs again,
            // and a null object logs nothing.
            MissingScriptReporter.Report(hull, "STA_Test");
            MissingScriptReporter.Report(hull, "STA_Test");
            MissingScriptReporter.Report(hull, "STA_Other");
            MissingScriptReporter.Report(null, "STA_Test");
            var lines = _game.LogSince(mark).Where(l => l.Contains("[VSR MissingScript]")).ToList();

            // Two paths times two source names gives four lines. Indices #1 and #2 are positions
            // in each object's component list.
            Assert.Equal(4, lines.Count);
            Assert.Single(lines, l => l.Contains("'STA_Test'") && l.Contains("en 'Hull' componente #1."));
            Assert.Single(lines, l => l.Contains("'STA_Test'") && l.Contains("en 'Hull/Seat' componente #2."));
            Assert.Single(lines, l => l.Contains("'STA_Other'") && l.Contains("en 'Hull' componente #1."));
            Assert.Single(lines, l => l.Contains("'STA_Other'") && l.Contains("en 'Hull/Seat' componente #2."));
        }
    }
}
