using HarmonyLib;
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Joins each rifle animation controller entry point to the game event it reacts to. Every
    /// patch looks the controller up on the character's object and does nothing without one.
    /// </summary>
    [HarmonyPatch]
    internal static class RifleAnimationPatches
    {
        private static RifleAnimationController ControllerOf(Component component)
        {
            if (component == null) return null;
            Player player = component.GetComponentInParent<Player>();
            return player != null ? player.GetComponent<RifleAnimationController>() : null;
        }

        /// <summary>
        /// The controller is added once per player and picks up what the player already holds.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void AddControllerToPlayer(Player __instance)
        {
            if (!__instance.TryGetComponent(out RifleAnimationController controller))
            {
                controller = __instance.gameObject.AddComponent<RifleAnimationController>();
            }

            controller.RefreshInitialEquipment();
            controller.EnableDiagnosticHotkeys();
        }

        /// <summary>
        /// A player usually becomes the local player after its Awake, so the hotkeys are turned on
        /// here as well.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
        [HarmonyPostfix]
        private static void AfterSetLocalPlayer(Player __instance)
        {
            ControllerOf(__instance)?.EnableDiagnosticHotkeys();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        private static void AfterEquipItem(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (__result) ControllerOf(__instance)?.HandleLocalEquip(item);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPostfix]
        private static void AfterUnequipItem(Humanoid __instance, ItemDrop.ItemData item)
        {
            ControllerOf(__instance)?.HandleLocalUnequip(item);
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightHandEquipped))]
        [HarmonyPostfix]
        private static void AfterRightHandEquipped(VisEquipment __instance, int hash, bool __result)
        {
            RifleAnimationController controller = ControllerOf(__instance);
            controller?.SetRemoteRightHash(hash);
            if (__result) controller?.NotifyVisualEquipmentChanged();
        }

        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftHandEquipped))]
        [HarmonyPostfix]
        private static void AfterLeftHandEquipped(VisEquipment __instance, int hash, bool __result)
        {
            RifleAnimationController controller = ControllerOf(__instance);
            controller?.SetRemoteLeftHash(hash);
            if (__result) controller?.NotifyVisualEquipmentChanged();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPostfix]
        private static void AfterStartAttack(Humanoid __instance, bool __result)
        {
            if (__result) ControllerOf(__instance)?.BeginRifleAttackEventWindow();
        }

        /// <summary>
        /// Decides whether the animation's Hit event runs: a second Hit in one rifle attack is
        /// skipped.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Hit))]
        [HarmonyPrefix]
        private static bool BeforeAnimationHit(CharacterAnimEvent __instance)
        {
            RifleAnimationController controller = ControllerOf(__instance);
            return controller == null || controller.AllowRifleAnimationHit();
        }

        [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger))]
        [HarmonyPostfix]
        private static void AfterSetTrigger(ZSyncAnimation __instance, string name)
        {
            ControllerOf(__instance)?.ObserveZSyncTrigger(name);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Dodge))]
        [HarmonyPostfix]
        private static void AfterDodge(Player __instance)
        {
            ControllerOf(__instance)?.BeginNativeDodgeBypass("Player.Dodge");
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPostfix]
        private static void AfterDeath(Player __instance)
        {
            ControllerOf(__instance)?.CleanupFromExternalPatch("Player.OnDeath");
        }
    }
}
