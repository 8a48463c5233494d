/*
 * Harmony prefix on Player.SetControls. When the player pilots a ship carrying ShipFlight, it
 * hands the jump, crouch, attack, secondary attack and block flags by reference to
 * ShipFlight.HandleBlockedInputs before the original method runs, so that method can change them.
 */
using HarmonyLib;
using UnityEngine;

namespace Cytanix
{
    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class ShipFlightInputPatch
    {
        private static void Prefix(
            Player __instance,
            ref bool jump,
            ref bool crouch,
            ref bool attack,
            ref bool secondaryAttack,
            ref bool block)
        {
            // If the player, the ship or its ShipFlight is missing, the inputs pass through
            // unchanged.
            if (__instance == null)
            {
                return;
            }

            Ship ship = __instance.GetControlledShip();

            if (ship == null)
            {
                return;
            }

            ShipFlight flight = ship.GetComponent<ShipFlight>();

            if (flight == null)
            {
                return;
            }

            flight.HandleBlockedInputs(ref jump, ref crouch, ref attack, ref secondaryAttack, ref block);
        }
    }
}
