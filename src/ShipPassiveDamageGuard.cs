/*
 * Harmony prefixes that skip three Ship methods, UpdateWaterForce, UpdateUpsideDmg and
 * TakeAshlandsDamage, on any ship carrying a ShipFlight component. Ships without it run them
 * unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace Cytanix
{
    [HarmonyPatch]
    internal static class ShipPassiveDamageGuard
    {
        /// <summary>
        /// A Harmony prefix returning false skips the original method, so each patch returns the
        /// negation of this check.
        /// </summary>
        private static bool ShouldBlockPassiveShipDamage(Ship ship)
        {
            return ship != null && ship.GetComponent<ShipFlight>() != null;
        }

        [HarmonyPatch(typeof(Ship), "UpdateWaterForce")]
        [HarmonyPrefix]
        private static bool BlockWaterImpactDamage(Ship __instance)
        {
            return !ShouldBlockPassiveShipDamage(__instance);
        }

        [HarmonyPatch(typeof(Ship), "UpdateUpsideDmg")]
        [HarmonyPrefix]
        private static bool BlockUpsideDownDamage(Ship __instance)
        {
            return !ShouldBlockPassiveShipDamage(__instance);
        }

        [HarmonyPatch(typeof(Ship), "TakeAshlandsDamage")]
        [HarmonyPrefix]
        private static bool BlockAshlandsPassiveDamage(Ship __instance)
        {
            return !ShouldBlockPassiveShipDamage(__instance);
        }
    }
}
