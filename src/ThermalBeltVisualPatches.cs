/*
 * Harmony postfixes that attach ThermalBeltVisualController to the player prefab at startup and to
 * each spawned Player that lacks one, and hand the belt item's prefab from ObjectDB to
 * ThermalBeltVisualSystem. After VisEquipment wakes and after each equipment visual update or
 * hand, back or utility change on a player, a ThermalBeltVanillaDetonatorHider on that object is
 * created if needed and refreshed. The VisEquipment and ObjectDB postfixes use Priority.Last, so
 * they run after other postfixes on the same methods and see their results.
 */
using BepInEx;
using HarmonyLib;
using ItemManager;
using UnityEngine;
using UnityEngine.UI;

namespace Cytanix
{
    [HarmonyPatch]
    internal static class ThermalBeltVisualPatches
    {
        /// <summary>
        /// Non-player VisEquipment is skipped; the hider is added once per object and then reused,
        /// and Refresh receives the current VisEquipment state.
        /// </summary>
        private static void RefreshVanillaStoredDetonator(VisEquipment vis)
        {
            if (vis == null || !vis.m_isPlayer)
            {
                return;
            }

            if (!vis.TryGetComponent(out ThermalBeltVanillaDetonatorHider hider))
            {
                hider = vis.gameObject.AddComponent<ThermalBeltVanillaDetonatorHider>();
            }

            hider.Refresh(vis);
        }

        /// <summary>
        /// The TryGetComponent check keeps a second controller from being added if another patch or
        /// an earlier run already attached one.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
        [HarmonyPostfix]
        private static void AddControllerToPlayerPrefab(FejdStartup __instance)
        {
            if (__instance.m_playerPrefab == null)
            {
                return;
            }

            if (!__instance.m_playerPrefab.TryGetComponent(out ThermalBeltVisualController _))
            {
                __instance.m_playerPrefab.AddComponent<ThermalBeltVisualController>();
            }
        }

        /// <summary>
        /// The belt visual is the belt item's prefab, which another add-on registers in the object
        /// database; Priority.Last lets those registrations run first.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void RegisterBeltVisualPrefab(ObjectDB __instance)
        {
            ThermalBeltVisualSystem.RegisterVisualPrefab(__instance.GetItemPrefab(ThermalBeltVisualSystem.BeltVisualPrefabHash));
        }

        /// <summary>
        /// Covers players whose object lacks the controller, with the same check against
        /// duplicates.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        [HarmonyPostfix]
        private static void EnsureControllerOnSpawnedPlayer(Player __instance)
        {
            if (!__instance.TryGetComponent(out ThermalBeltVisualController _))
            {
                __instance.gameObject.AddComponent<ThermalBeltVisualController>();
            }
        }

        /// <summary>
        /// Refreshing after every equip change and visual update keeps the hider in step with the
        /// slots as they change.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.Awake))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterVisEquipmentAwake(VisEquipment __instance)
        {
            RefreshVanillaStoredDetonator(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterEquipmentVisualsUpdated(VisEquipment __instance)
        {
            RefreshVanillaStoredDetonator(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetBackEquipped))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterBackEquipped(VisEquipment __instance)
        {
            RefreshVanillaStoredDetonator(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightHandEquipped))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterRightHandEquipped(VisEquipment __instance)
        {
            RefreshVanillaStoredDetonator(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftHandEquipped))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterLeftHandEquipped(VisEquipment __instance)
        {
            RefreshVanillaStoredDetonator(__instance);
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetUtilityEquipped))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void AfterUtilityEquipped(VisEquipment __instance)
        {
            RefreshVanillaStoredDetonator(__instance);
        }
    }
}
