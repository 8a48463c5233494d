/*
 * Turns off selected renderers on the ship while the local player pilots it, by default only while
 * ShipFlight reports flying, and puts them back otherwise. Awake collects renderers once, from the
 * child named FlightVisualName and from each extra root name, and stores each one with its enabled
 * flag at that time. LateUpdate then chooses between HideRenderers and RestoreRenderers every
 * frame. OnDisable and OnDestroy also restore, so the renderers are not left off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cytanix
{
    public class ShipFlightLocalPilotVisuals : MonoBehaviour
    {
        [Header("Visibility")]
        public bool EnableLocalPilotHiding = true;
        public bool HideOnlyWhileFlying = true;
        public bool HideFlightVisualWhilePiloting = true;
        /// <summary>
        /// Matched case-insensitively against the ship object itself and every descendant. The
        /// first match in depth-first order is used.
        /// </summary>
        public string FlightVisualName = "visual_flight";

        [Header("Optional Extra Roots")]
        public string ExtraHiddenRootNames = "pilot_camera_hide;local_hide_when_piloting";

        private Ship m_ship;
        private ShipFlight m_flight;
        /// <summary>
        /// One entry per renderer, holding the enabled state seen in Awake, which is what restoring
        /// writes back.
        /// </summary>
        private readonly List<RendererState> m_rendererStates = new List<RendererState>();
        private bool m_initialized;
        private bool m_hidden;

        private void Awake()
        {
            m_ship = GetComponent<Ship>();
            m_flight = GetComponent<ShipFlight>();
            CacheRenderers();
        }

        private void LateUpdate()
        {
            if (!EnableLocalPilotHiding)
            {
                RestoreRenderers();
                return;
            }

            bool shouldHide = IsLocalPlayerControllingThisShip();

            // With HideOnlyWhileFlying, a missing ShipFlight means the renderers are never hidden.
            if (HideOnlyWhileFlying)
            {
                shouldHide = shouldHide && m_flight != null && m_flight.IsFlying();
            }

            if (shouldHide)
            {
                HideRenderers();
            }
            else
            {
                RestoreRenderers();
            }
        }

        private void OnDisable()
        {
            RestoreRenderers();
        }

        private void OnDestroy()
        {
            RestoreRenderers();
        }

        private void CacheRenderers()
        {
            if (m_initialized)
            {
                return;
            }

            m_initialized = true;

            if (HideFlightVisualWhilePiloting)
            {
                AddRootRenderers(FlightVisualName);
            }

            if (!string.IsNullOrEmpty(ExtraHiddenRootNames))
            {
                // Example: "a; b,,c" splits into "a", " b" and "c" once the empty entry is
                // removed, and Trim turns " b" into "b".
                string[] names = ExtraHiddenRootNames.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string rawName in names)
                {
                    AddRootRenderers(rawName.Trim());
                }
            }
        }

        private void AddRootRenderers(string rootName)
        {
            if (string.IsNullOrEmpty(rootName))
            {
                return;
            }

            // Only the first matching transform is used; another object with the same name
            // elsewhere is ignored.
            Transform root = FindChildRecursive(transform, rootName);

            if (root == null)
            {
                return;
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                // A renderer under two listed roots is recorded once and keeps the enabled state
                // from its first recording.
                if (renderer == null || ContainsRenderer(renderer))
                {
                    continue;
                }

                m_rendererStates.Add(new RendererState
                {
                    Renderer = renderer,
                    OriginalEnabled = renderer.enabled
                });
            }
        }

        private bool ContainsRenderer(Renderer renderer)
        {
            foreach (RendererState state in m_rendererStates)
            {
                if (state.Renderer == renderer)
                {
                    return true;
                }
            }

            return false;
        }

        private void HideRenderers()
        {
            // Hiding is applied every frame, because ShipFlight turns the flight renderers back on
            // in each physics step; m_hidden tells RestoreRenderers that there is something to undo.
            foreach (RendererState state in m_rendererStates)
            {
                if (state.Renderer != null)
                {
                    state.Renderer.enabled = false;
                }
            }

            m_hidden = true;
        }

        /// <summary>
        /// Writes back the state recorded in Awake, not the state just before the last hide. A
        /// renderer toggled by other code in between returns to its Awake value.
        /// </summary>
        private void RestoreRenderers()
        {
            if (!m_hidden)
            {
                return;
            }

            foreach (RendererState state in m_rendererStates)
            {
                if (state.Renderer != null)
                {
                    state.Renderer.enabled = state.OriginalEnabled;
                }
            }

            m_hidden = false;
        }

        private bool IsLocalPlayerControllingThisShip()
        {
            Player localPlayer = Player.m_localPlayer;

            if (localPlayer == null || m_ship == null)
            {
                return false;
            }

            return localPlayer.GetControlledShip() == m_ship;
        }

        /// <summary>
        /// Depth-first search that tests the node before its children, so the component's own
        /// GameObject can be the match.
        /// </summary>
        private Transform FindChildRecursive(Transform parent, string childName)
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

        private class RendererState
        {
            public Renderer Renderer;
            public bool OriginalEnabled;
        }
    }
}
