/*
 * Hover and use handler placed on ship colliders. It shows an enter prompt and boards the player
 * on Use. The ship and controls are found lazily, from parents or by name under the root. When
 * BoardingAccess is set, both the prompt and boarding go through it; without it, Interact
 * registers the player and sends a RequestControl RPC directly. Use is accepted only within
 * MaxUseDistanceFromZone of the collider's closest point.
 */
using System;
using UnityEngine;

namespace Cytanix
{
    public class ShipBoardingProxy : MonoBehaviour, Interactable, Hoverable
    {
        public string TargetControlsName = "controls";
        public string HoverName = "STA SLAVE";
        public string EnterText = "Entrar a la nave";
        public float MaxUseDistanceFromZone = 4.5f;
        /// <summary>
        /// Set by ShipBoardingAccess.ConfigureProxy. When null, the proxy uses its direct
        /// control-request path.
        /// </summary>
        public ShipBoardingAccess BoardingAccess;

        private Ship m_ship;
        private ShipControlls m_controls;
        private Collider m_collider;

        private void Awake()
        {
            ResolveReferences();
            m_collider = GetComponent<Collider>();
        }

        public string GetHoverName()
        {
            return HoverName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Returns the too-far text when out of range and an empty string when BoardingAccess
        /// refuses. Otherwise it returns the localized Use prompt.
        /// </summary>
        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return string.Empty;
            }

            if (!IsInUseDistance(player))
            {
                return Localize("<color=#888888>$piece_toofar</color>");
            }

            if (BoardingAccess != null && !BoardingAccess.CanUseBoardingProxy(player))
            {
                return string.Empty;
            }

            return Localize("[<color=yellow><b>$KEY_Use</b></color>] " + EnterText);
        }

        /// <summary>
        /// Held presses are ignored. A player already controlling the ship is released by Use, and
        /// out-of-range or encumbered players are refused.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
            {
                return false;
            }

            Player player = user as Player;
            if (player == null || player.IsEncumbered())
            {
                return false;
            }

            ResolveReferences();

            if (m_controls == null || m_ship == null || !m_controls.IsValid())
            {
                return false;
            }

            if (!IsInUseDistance(player))
            {
                return false;
            }

            if (IsControllingThisShip(player))
            {
                player.StopDoodadControl();
                return true;
            }

            if (BoardingAccess != null)
            {
                if (!BoardingAccess.CanUseBoardingProxy(player))
                {
                    return false;
                }

                return BoardingAccess.TryBoardPlayer(player);
            }

            // Fallback path when no BoardingAccess is set: register the player with the ship, then
            // request control.
            EnsurePlayerKnownToShip(player);

            if (m_controls.m_nview != null && m_controls.m_nview.IsValid())
            {
                m_controls.m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
                return true;
            }

            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Steps in order: the ship from the parents, the controls from the ship, a name search
        /// from the root, and finally the ship taken back from the controls.
        /// </summary>
        private void ResolveReferences()
        {
            if (m_ship == null)
            {
                m_ship = GetComponentInParent<Ship>();
            }

            if (m_controls == null && m_ship != null && m_ship.m_shipControlls != null)
            {
                m_controls = m_ship.m_shipControlls;
            }

            if (m_controls == null)
            {
                Transform target = FindChildRecursive(transform.root, TargetControlsName);
                if (target != null)
                {
                    m_controls = target.GetComponent<ShipControlls>();
                }
            }

            if (m_ship == null && m_controls != null)
            {
                m_ship = m_controls.m_ship;
            }
        }

        /// <summary>
        /// Without a collider every user counts as in range. ClosestPoint returns the position
        /// itself when the user is inside the collider, giving distance 0.
        /// </summary>
        private bool IsInUseDistance(Humanoid user)
        {
            if (user == null)
            {
                return false;
            }

            if (m_collider == null)
            {
                m_collider = GetComponent<Collider>();
            }

            if (m_collider == null)
            {
                return true;
            }

            Vector3 closestPoint = m_collider.ClosestPoint(user.transform.position);
            return Vector3.Distance(user.transform.position, closestPoint) <= MaxUseDistanceFromZone;
        }

        private bool IsControllingThisShip(Player player)
        {
            return player != null && m_ship != null && player.GetControlledShip() == m_ship;
        }

        /// <summary>
        /// Same registration as ShipBoardingAccess.EnsurePlayerKnownToShip, applied to the resolved
        /// ship.
        /// </summary>
        private void EnsurePlayerKnownToShip(Player player)
        {
            if (m_ship == null || player == null || m_ship.m_players == null)
            {
                return;
            }

            if (!m_ship.m_players.Contains(player))
            {
                m_ship.m_players.Add(player);
            }

            if (player == Player.m_localPlayer && Ship.s_currentShips != null && !Ship.s_currentShips.Contains(m_ship))
            {
                Ship.s_currentShips.Add(m_ship);
            }
        }

        /// <summary>
        /// Returns the text unchanged when no localization instance exists.
        /// </summary>
        private static string Localize(string text)
        {
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        private static Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            if (parent.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
            {
                return parent;
            }

            foreach (Transform child in parent)
            {
                Transform found = FindChildRecursive(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
