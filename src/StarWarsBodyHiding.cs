using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cytanix
{
    /// <summary>
    /// The equipment slots whose items can hide body-mesh bones.
    /// </summary>
    internal enum BodyHidingSlot
    {
        Chest,
        Legs,
        Helmet,
        Shoulder,
        Utility
    }

    /// <summary>
    /// Keeps each character's body-hiding controller in step with its equipment, and holds the
    /// table of bones each armour prefab hides, read from the config.
    /// </summary>
    internal static class StarWarsBodyHiding
    {
        private static readonly Dictionary<int, int[]> HiddenBones = new Dictionary<int, int[]>();

        private static ConfigEntry<string> _hiddenBones;

        /// <summary>
        /// The table is read now and again whenever the entry changes.
        /// </summary>
        internal static void Initialize(ConfigEntry<string> hiddenBones)
        {
            _hiddenBones = hiddenBones;
            _hiddenBones.SettingChanged += (_, _) => RebuildTable();
            RebuildTable();
        }

        /// <summary>
        /// Entries are separated by semicolon or new line, each "PrefabName=1,2,3". An entry
        /// without a name or a whole-number bone is logged and skipped; a later entry for the
        /// same prefab replaces an earlier one.
        /// </summary>
        private static void RebuildTable()
        {
            HiddenBones.Clear();
            if (string.IsNullOrWhiteSpace(_hiddenBones?.Value))
                return;
            foreach (string entry in _hiddenBones.Value.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('=');
                int[] bones = parts.Length == 2
                    ? parts[1].Split(',').Where(bone => !string.IsNullOrWhiteSpace(bone)).Select(bone => int.TryParse(bone.Trim(), out int index) ? index : -1).ToArray()
                    : new int[0];
                if (string.IsNullOrWhiteSpace(parts[0]) || bones.Length == 0 || bones.Any(bone => bone < 0))
                {
                    if (!string.IsNullOrWhiteSpace(entry))
                        CytanixPlugin.CytanixLogger.LogWarning($"[BodyHiding] Skipped entry '{entry.Trim()}': expected PrefabName=1,2,3.");
                    continue;
                }

                HiddenBones[parts[0].Trim().GetStableHashCode()] = bones;
            }
        }

        internal static bool TryGetBones(int itemHash, out int[] bones) => HiddenBones.TryGetValue(itemHash, out bones);

        /// <summary>
        /// Takes every slot from the hashes the VisEquipment currently shows.
        /// </summary>
        internal static void Refresh(VisEquipment vis)
        {
            StarWarsBodyHidingController controller = GetController(vis);
            if (controller == null)
                return;
            controller.SetHash(BodyHidingSlot.Chest, vis.m_currentChestItemHash);
            controller.SetHash(BodyHidingSlot.Legs, vis.m_currentLegItemHash);
            controller.SetHash(BodyHidingSlot.Helmet, vis.m_currentHelmetItemHash);
            controller.SetHash(BodyHidingSlot.Shoulder, vis.m_currentShoulderItemHash);
            controller.SetHash(BodyHidingSlot.Utility, vis.m_currentUtilityItemHash);
            controller.FullUpdate();
        }

        internal static void RefreshEquipmentHash(VisEquipment vis, BodyHidingSlot slot, int hash)
        {
            StarWarsBodyHidingController controller = GetController(vis);
            if (controller == null)
                return;
            controller.SetHash(slot, hash);
            controller.FullUpdate();
        }

        /// <summary>
        /// The controller is added on first use and set up on every call.
        /// </summary>
        private static StarWarsBodyHidingController GetController(VisEquipment vis)
        {
            if (vis == null)
                return null;
            if (!vis.TryGetComponent(out StarWarsBodyHidingController controller))
                controller = vis.gameObject.AddComponent<StarWarsBodyHidingController>();
            controller.Setup(vis);
            return controller;
        }
    }
}
