// Stand-in for the PieceManager library: a build piece loaded from an asset bundle embedded in the calling
// assembly, with names, costs, category, crafting station and tool. Its settings are bound in the
// plug-in's config when the title screen wakes (unless NoConfig), and each time the game's object
// database wakes every piece goes into its tool's piece table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace PieceManager
{
    public enum BuildPieceCategory { Misc = 0, Crafting = 1, Building = 2, Furniture = 4 }

    public struct SpecialProperties
    {
        /// <summary>
        /// AdminOnly is never read in this stub; in PieceManager it keeps the piece from players
        /// who are not admins.
        /// </summary>
        public bool AdminOnly;
        public bool NoConfig;
    }

    public class LocalizeKey
    {
        public readonly string Key;
        public LocalizeKey(string key) { Key = key; }

        /// <summary>
        /// Only English and Spanish exist in this stub, each written straight into the game's
        /// localisation; the PieceManager class offers many more languages.
        /// </summary>
        public LocalizeKey English(string text) { Localization.instance.AddWord("English", Key, text); return this; }
        public LocalizeKey Spanish(string text) { Localization.instance.AddWord("Spanish", Key, text); return this; }
    }

    public class RequiredResourcesList
    {
        public readonly List<(string Item, int Amount, bool Recover)> Requirements = new List<(string, int, bool)>();
        public void Add(string itemName, int amount, bool recover) => Requirements.Add((itemName, amount, recover));
    }

    public class BuildingPieceCategory
    {
        public BuildPieceCategory Category = BuildPieceCategory.Misc;
        public void Set(BuildPieceCategory category) => Category = category;
    }

    public class CraftingStationList
    {
        public string Station = "";
        public void Set(string station) => Station = station;
    }

    public class BuildPieceTool
    {
        public readonly List<string> Tools = new List<string>();
        public void Add(string tool) => Tools.Add(tool);
    }

    public class BuildPiece
    {
        internal static readonly List<BuildPiece> s_pieces = new List<BuildPiece>();
        private static bool s_patched;

        /// <summary>Turns on each piece's settings in the plug-in's .cfg.</summary>
        public static bool ConfigurationEnabled = true;

        /// <summary>Syncs the pieces' settings; its lock is the plug-in's to set.</summary>
        public static readonly ConfigSync ConfigSync = new ConfigSync("PieceManager") { DisplayName = "PieceManager" };

        public readonly GameObject Prefab;
        public readonly LocalizeKey Name;
        public readonly LocalizeKey Description;
        public readonly RequiredResourcesList RequiredItems = new RequiredResourcesList();
        public readonly BuildingPieceCategory Category = new BuildingPieceCategory();
        public readonly CraftingStationList Crafting = new CraftingStationList();
        public readonly BuildPieceTool Tool = new BuildPieceTool();
        public SpecialProperties SpecialProperties;
        private readonly BaseUnityPlugin m_plugin;
        private ConfigEntry<string> m_costsConfig;
        private ConfigEntry<string> m_stationConfig;

        public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Assembly caller = Assembly.GetCallingAssembly();
            AssetBundle bundle = ItemManager.PrefabManager.LoadBundle(assetBundleFileName, folderName, caller);
            Prefab = bundle?.LoadAsset<GameObject>(prefabName)
                ?? throw new ArgumentException($"Prefab {prefabName} not found in asset bundle {assetBundleFileName}");
            m_plugin = Chainloader.PluginInfos.Values.Select(i => i.Instance).FirstOrDefault(p => p != null && p.GetType().Assembly == caller);
            string key = "piece_" + prefabName.ToLowerInvariant();
            Name = new LocalizeKey(key);
            Description = new LocalizeKey(key + "_description");
            s_pieces.Add(this);
            if (!s_patched)
            {
                s_patched = true;
                Harmony harmony = new Harmony("PieceManager");
                harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Awake"), postfix: new HarmonyMethod(typeof(BuildPiece), nameof(BindAllConfigs)));
                harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(BuildPiece), nameof(RegisterAll)));
            }
        }

        private static void BindAllConfigs()
        {
            foreach (BuildPiece piece in s_pieces) piece.BindConfig();
        }

        private static void RegisterAll()
        {
            foreach (BuildPiece piece in s_pieces) piece.Register();
        }

        private void BindConfig()
        {
            if (!ConfigurationEnabled || SpecialProperties.NoConfig || m_plugin == null || m_costsConfig != null) return;
            string section = Localization.instance.Localize("$" + Name.Key);
            string costs = string.Join(",", RequiredItems.Requirements.Select(r => $"{r.Item}:{r.Amount}:{r.Recover}"));
            // Only the costs and the station become settings in this stub; PieceManager also binds
            // the piece's category and tools, among other options.
            m_costsConfig = m_plugin.Config.Bind(section, "Crafting Costs", costs, new ConfigDescription("Item costs to build the piece: Item:Amount:Recover, comma separated."));
            m_stationConfig = m_plugin.Config.Bind(section, "Crafting Station", Crafting.Station, new ConfigDescription("The crafting station the piece is built at."));
            ConfigSync.AddConfigEntry(m_costsConfig);
            ConfigSync.AddConfigEntry(m_stationConfig);
            m_costsConfig.SettingChanged += (_, _) => { ReadCosts(); Register(); };
            m_stationConfig.SettingChanged += (_, _) => { Crafting.Set(m_stationConfig.Value); Register(); };
            ReadCosts();
            Crafting.Set(m_stationConfig.Value);
        }

        private void ReadCosts()
        {
            RequiredItems.Requirements.Clear();
            foreach (string part in m_costsConfig.Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = part.Split(':');
                if (fields.Length >= 2 && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
                    RequiredItems.Add(fields[0].Trim(), amount, fields.Length < 3 || !bool.TryParse(fields[2], out bool recover) || recover);
            }
        }

        /// <summary>Applies the names, costs, category and station to the piece and puts it in its tools' tables.</summary>
        private void Register()
        {
            ObjectDB db = ObjectDB.instance;
            Piece piece = Prefab.GetComponent<Piece>();
            if (db == null || piece == null) return;
            piece.m_name = "$" + Name.Key;
            piece.m_description = "$" + Description.Key;
            piece.m_category = (Piece.PieceCategory)(int)Category.Category;

            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach ((string item, int amount, bool recover) in RequiredItems.Requirements)
            {
                ItemDrop drop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    Debug.LogWarning($"[PieceManager] The required item '{item}' for {Prefab.name} does not exist.");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = recover });
            }
            piece.m_resources = resources.ToArray();

            piece.m_craftingStation = null;
            if (!string.IsNullOrEmpty(Crafting.Station))
            {
                GameObject station = ZNetScene.instance?.GetPrefab(Crafting.Station)
                    ?? s_pieces.FirstOrDefault(p => p.Prefab.name == Crafting.Station)?.Prefab;
                piece.m_craftingStation = station?.GetComponent<CraftingStation>();
                if (piece.m_craftingStation == null)
                    Debug.LogWarning($"[PieceManager] The crafting station '{Crafting.Station}' for {Prefab.name} does not exist.");
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene != null && !scene.m_prefabs.Contains(Prefab)) scene.m_prefabs.Add(Prefab);

            foreach (string tool in Tool.Tools)
            {
                PieceTable table = db.GetItemPrefab(tool)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (table == null)
                {
                    Debug.LogWarning($"[PieceManager] The tool '{tool}' for {Prefab.name} does not exist or has no piece table.");
                    continue;
                }
                if (!table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
            }
        }
    }
}
