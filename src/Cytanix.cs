/*
 * Loads this add-on: it binds config entries through a server-synced wrapper, registers the
 * piloting and jetpack skills, the rifle animation and body-hiding systems and building pieces,
 * applies every Harmony patch in the assembly, and reloads the config file when it changes on
 * disk. The static lock toggle and the list of extra sync objects are shared state. The lock
 * reaches each extra sync object either by becoming its locking entry through reflection or by
 * having its value copied into that object's IsLocked property whenever the toggle changes. Awake
 * has to bind the lock entry before any extra sync object is registered.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Cytanix
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public partial class CytanixPlugin : BaseUnityPlugin
    {
        internal const string ModName = "Cytanix";
        internal const string ModVersion = "1.0.7";
        private const string ModGUID = "Norvalio.Cytanix";
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Built from the same config directory and file name that the watcher filters on, so
        /// ReadConfigValues checks the exact file whose events it receives.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        internal static string ConnectionError = "";

        private readonly Harmony _harmony = new Harmony(ModGUID);
        private FileSystemWatcher _watcher;

        public static readonly ManualLogSource CytanixLogger =
            BepInEx.Logging.Logger.CreateLogSource(ModName);

        /// <summary>
        /// With the minimum equal to the current version, a peer reporting an older version fails
        /// ServerSync's version check.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new ConfigSync(ModGUID)
            { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

        /// <summary>
        /// Held as plain objects and reached only through reflection, so any sync type with
        /// matching member names can be registered.
        /// </summary>
        private static readonly List<object> AdditionalConfigSyncs = new List<object>();

        private static ConfigEntry<Toggle> _serverConfigLocked = null!;

        public enum Toggle
        {
            On = 1,
            Off = 0
        }

        private class ConfigurationManagerAttributes
        {
            [UsedImplicitly] public int? Order = null;
            [UsedImplicitly] public bool? Browsable = null;
            [UsedImplicitly] public string? Category = null;
            [UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer = null;
        }

        private static ConfigEntry<Toggle> _recipeIsActiveConfig = null!;

        /// <summary>
        /// Writes straight into the prefab's shared item data, so every instance of that item sees
        /// the new values. Max quality is only raised: an existing 3 becomes 4, while an existing 5
        /// stays 5. Each damage pair goes through SetDamageModifier, so a later pair for the same
        /// damage type replaces an earlier one.
        /// </summary>
        private static void ConfigureArmor(
            ItemManager.Item item,
            ItemDrop.ItemData.ItemType itemType,
            float armor,
            float armorPerLevel,
            float durability,
            float durabilityPerLevel,
            float movementModifier,
            params (HitData.DamageType Type, HitData.DamageModifier Modifier)[] damageModifiers)
        {
            ItemDrop.ItemData.SharedData shared = item.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = itemType;
            shared.m_armor = armor;
            shared.m_armorPerLevel = armorPerLevel;
            shared.m_maxDurability = durability;
            shared.m_durabilityPerLevel = durabilityPerLevel;
            shared.m_movementModifier = movementModifier;
            shared.m_maxQuality = Math.Max(shared.m_maxQuality, 4);

            foreach ((HitData.DamageType type, HitData.DamageModifier modifier) in damageModifiers)
                SetDamageModifier(shared, type, modifier);
        }

        private static void SetDamageModifier(ItemDrop.ItemData.SharedData shared, HitData.DamageType type, HitData.DamageModifier modifier)
        {
            // The list is created if it is null so RemoveAll cannot fail. Removing before adding
            // keeps at most one entry per damage type: setting Fire twice leaves a single Fire
            // pair holding the last modifier.
            shared.m_damageModifiers ??= new List<HitData.DamageModPair>();
            shared.m_damageModifiers.RemoveAll(pair => pair.m_type == type);
            shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = type, m_modifier = modifier });
        }

        public void Awake()
        {
            // Bound first because RegisterAdditionalConfigSync and ApplyAdditionalConfigSyncLock
            // read this field. While it is null they treat the configuration as locked and cannot
            // share the entry.
            _serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On,
                "If on, the configuration is locked and can be changed by server admins only.");
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
            // Copies the new toggle value into the IsLocked property of every registered extra
            // sync object, including those that took the entry as their locking entry.
            _serverConfigLocked.SettingChanged += (_, _) => RefreshAdditionalConfigSyncLocks();
            RegisterAdditionalConfigSync(PieceManager.BuildPiece.ConfigSync);

            PilotingSkill.Initialize();
            JetpackSkill.Initialize();
            RifleAnimationSystem.Initialize(
                config("2 - Rifle Animations", "Enable Rifle Animations", Toggle.On,
                    "If on, the listed rifles use the rifle upper-body animations."),
                config("2 - Rifle Animations", "Additional Rifle Prefabs", "",
                    "More weapon prefab names that count as rifles, separated by comma, semicolon, tab or new line."),
                config("2 - Rifle Animations", "Excluded Rifle Prefabs", "",
                    "Weapon prefab names that never count as rifles, even built-in ones; same separators."));
            StarWarsBodyHiding.Initialize(
                config("3 - Body Hiding", "Hidden Body Bones", "",
                    "Body-mesh bones each armour prefab hides while equipped, as PrefabName=1,2,3; Other=4 (entries separated by semicolon or new line)."));

            // Pieces are registered before patching, so patches that run later can already find
            // them.
            Buildingpieces.Register();
            // Applies every HarmonyPatch class in this assembly, including
            // GameCompatibilityDiagnostics.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            SetupWatcher();
        }

        private void OnDestroy()
        {
            // Writes the current entry values back to the config file when the plugin object is
            // destroyed.
            Config.Save();
        }

        /// <summary>
        /// Null is ignored. A repeated object is not added to the list a second time, but its lock
        /// is still applied again.
        /// </summary>
        internal static void RegisterAdditionalConfigSync(object configSync)
        {
            if (configSync == null)
                return;

            if (!AdditionalConfigSyncs.Contains(configSync))
                AdditionalConfigSyncs.Add(configSync);

            if (!TryAddSharedLockingConfig(configSync))
                ApplyAdditionalConfigSyncLock(configSync);
        }

        /// <summary>
        /// Looks for public instance methods named AddLockingConfigEntry, closing generic
        /// definitions over Toggle. The first call that does not throw wins. Exceptions from wrong
        /// parameter types or from the invoked method are swallowed, and the next overload is
        /// tried. Returns false if the lock entry is not bound yet or no overload accepts it.
        /// </summary>
        private static bool TryAddSharedLockingConfig(object configSync)
        {
            if (_serverConfigLocked == null)
                return false;

            Type type = configSync.GetType();
            IEnumerable<MethodInfo> methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(method => method.Name == "AddLockingConfigEntry");

            foreach (MethodInfo method in methods)
            {
                try
                {
                    MethodInfo actual = method.IsGenericMethodDefinition
                        ? method.MakeGenericMethod(typeof(Toggle))
                        : method;
                    actual.Invoke(configSync, new object[] { _serverConfigLocked });
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        private static void RefreshAdditionalConfigSyncLocks()
        {
            foreach (object configSync in AdditionalConfigSyncs)
                ApplyAdditionalConfigSyncLock(configSync);
        }

        private static void ApplyAdditionalConfigSyncLock(object configSync)
        {
            // A missing entry counts as locked. Toggle.On gives true and Toggle.Off gives false.
            bool locked = _serverConfigLocked == null || _serverConfigLocked.Value == Toggle.On;
            // Types without a public IsLocked property are skipped without error.
            configSync.GetType().GetProperty("IsLocked")?.SetValue(configSync, locked);
        }

        private void SetupWatcher()
        {
            // Watches only this add-on's config file; saves from editors can show up as change,
            // create or rename events, so all three trigger a reload.
            // Held in a field, because a watcher nothing references is collected and stops raising events.
            FileSystemWatcher watcher = _watcher = new(BepInEx.Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            // Raises watcher events through BepInEx's synchronizing object, so Config.Reload runs
            // on its thread rather than on the watcher's own thread.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // A rename or delete can leave no file at the path; the reload is skipped then.
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                CytanixLogger.LogDebug("ReadConfigValues called");
                // Rereads all bound entries from disk. Any exception is caught, so a malformed
                // file is logged instead of escaping the event handler.
                Config.Reload();
            }
            catch
            {
                CytanixLogger.LogError($"There was an issue loading your {ConfigFileName}");
                CytanixLogger.LogError("Please check your config entries for spelling and format!");
            }
        }

        #region ConfigOptions

        /// <summary>
        /// Adds a synced or not-synced note to the description and registers each entry with
        /// ConfigSync. With synchronizedSetting false the entry stays registered but keeps its
        /// local value.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            ConfigDescription extendedDescription =
                new(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Wraps a plain string in a ConfigDescription with no acceptable-value range or tags.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) => config(group, name, value, new ConfigDescription(description), synchronizedSetting);

        #endregion
    }

    public static class KeyboardExtensions
    {
        /// <summary>
        /// True only on the frame the main key goes down while every modifier is held. A main key
        /// of KeyCode.None turns the shortcut off.
        /// </summary>
        public static bool IsKeyDown(this KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) &&
                   shortcut.Modifiers.All(Input.GetKey);
        }

        /// <summary>
        /// Same checks, but true on every frame the main key stays held.
        /// </summary>
        public static bool IsKeyHeld(this KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) &&
                   shortcut.Modifiers.All(Input.GetKey);
        }
    }
}
