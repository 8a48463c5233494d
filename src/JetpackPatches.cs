using HarmonyLib;

namespace Cytanix
{
    /// <summary>
    /// Puts a jetpack on every player and lets it drive the player's motion while it flies.
    /// </summary>
    [HarmonyPatch]
    internal static class JetpackPatches
    {
        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void AddJetpackToPlayer(Player __instance)
        {
            if (__instance.GetComponent<Jetpack>() == null)
            {
                __instance.gameObject.AddComponent<Jetpack>();
            }
        }

        /// <summary>
        /// While the owner's jetpack flies, its flight step replaces the game's own motion.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
        [HarmonyPrefix]
        private static bool FlyInsteadOfMotion(Character __instance, float dt)
        {
            Jetpack jetpack = __instance.GetComponent<Jetpack>();
            if (jetpack == null || !jetpack.ControlsFlightMotion)
            {
                return true;
            }

            jetpack.UpdateFlight(dt);
            return false;
        }
    }
}
