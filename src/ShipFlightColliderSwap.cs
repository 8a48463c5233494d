/*
 * Keeps one of two collider groups under the ship active depending on whether the sibling
 * ShipFlight reports flying, and can also switch off a third group of stock boat colliders. Awake
 * finds each group once by a case-insensitive depth-first name search and caches every collider
 * beneath it, inactive ones included. Start forces a first application, and LateUpdate reapplies
 * only when the flying state has changed. Each switch toggles both the group's root GameObject and
 * each cached collider's enabled flag. Nothing is swapped unless at least one custom group holds
 * colliders.
 */
using System;
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Swaps a ship's normal boat colliders with custom colliders depending on flight mode.
    ///
    /// Expected hierarchy example:
    /// shipFlight
    /// └─ collider_ground
    ///    ├─ ground_boxCollider
    ///    └─ ground_sphereCollider
    /// └─ collider_flight
    ///    ├─ mast_collider
    ///    └─ bow_capsuleCollider
    ///
    /// When the ship is NOT flying:
    /// - collider_ground is active.
    /// - collider_flight is inactive.
    ///
    /// When the ship IS flying:
    /// - collider_ground is inactive.
    /// - collider_flight is active.
    /// </summary>
    public class ShipFlightColliderSwap : MonoBehaviour
    {
        /// <summary>
        /// Master switch; when false, ApplyColliderMode returns at once and leaves whatever state
        /// Awake produced.
        /// </summary>
        [Header("Collider Roots")]
        public bool EnableColliderSwap = true;

        public string GroundColliderRootName = "collider_ground";
        public string FlightColliderRootName = "collider_flight";

        [Header("Vanilla Ship Colliders")]
        public bool DisableBoatCollidersWhenCustomCollidersFound = true;
        /// <summary>
        /// The boat group is looked up without warnings, so a ship lacking it stays silent.
        /// </summary>
        public string BoatColliderRootName = "smallboat_colliders";

        [Header("Debug")]
        public bool WarnWhenMissing = true;

        /// <summary>
        /// May be null; flying is then read as false, so the ground group stays on.
        /// </summary>
        private ShipFlight m_flight;

        private ColliderGroup m_groundGroup;
        private ColliderGroup m_flightGroup;
        private ColliderGroup m_boatGroup;

        /// <summary>
        /// True when the ground or flight group found any collider; when false, ApplyColliderMode
        /// never toggles anything.
        /// </summary>
        private bool m_hasCustomColliders;
        private bool m_hasApplied;
        private bool m_lastFlying;

        private class ColliderGroup
        {
            public GameObject Root;
            /// <summary>
            /// Starts as an empty array so a group whose root was not found reports no colliders
            /// without extra null checks.
            /// </summary>
            public Collider[] Colliders = new Collider[0];

            public bool HasColliders => Colliders != null && Colliders.Length > 0;
        }

        private void Awake()
        {
            m_flight = GetComponent<ShipFlight>();

            m_groundGroup = CacheGroup(GroundColliderRootName, WarnWhenMissing);
            m_flightGroup = CacheGroup(FlightColliderRootName, WarnWhenMissing);
            m_boatGroup = CacheGroup(BoatColliderRootName, false);

            // A ship with neither custom root keeps its boat colliders untouched.
            m_hasCustomColliders = m_groundGroup.HasColliders || m_flightGroup.HasColliders;

            if (DisableBoatCollidersWhenCustomCollidersFound && m_hasCustomColliders)
            {
                SetGroupEnabled(m_boatGroup, false);
            }
        }

        private void Start()
        {
            ApplyColliderMode(true);
        }

        private void LateUpdate()
        {
            ApplyColliderMode(false);
        }

        /// <summary>
        /// force skips the change test; otherwise work happens only on a change, e.g. false to true
        /// applies once and later frames at true return early.
        /// </summary>
        private void ApplyColliderMode(bool force)
        {
            if (!EnableColliderSwap)
                return;

            if (!m_hasCustomColliders)
                return;

            bool flying = m_flight != null && m_flight.IsFlying();

            if (!force && m_hasApplied && flying == m_lastFlying)
                return;

            SetGroupEnabled(m_groundGroup, !flying);
            SetGroupEnabled(m_flightGroup, flying);

            // The boat group is switched off again on every application, not only once in Awake.
            if (DisableBoatCollidersWhenCustomCollidersFound)
            {
                SetGroupEnabled(m_boatGroup, false);
            }

            m_lastFlying = flying;
            m_hasApplied = true;
        }

        private ColliderGroup CacheGroup(string rootName, bool warnWhenMissing)
        {
            ColliderGroup group = new ColliderGroup();

            // An empty name gives an empty group, which counts as having no colliders.
            if (string.IsNullOrEmpty(rootName))
                return group;

            Transform root = FindChildRecursive(transform, rootName);

            if (root == null)
            {
                if (warnWhenMissing)
                {
                    Debug.LogWarning(
                        "[ShipFlightColliderSwap] No encontre '" + rootName +
                        "' en " + gameObject.name
                    );
                }

                return group;
            }

            group.Root = root.gameObject;
            // Passing true also collects colliders under inactive children, which matters because
            // one of the two roots is normally inactive.
            group.Colliders = root.GetComponentsInChildren<Collider>(true);

            if (warnWhenMissing && group.Colliders.Length == 0)
            {
                Debug.LogWarning(
                    "[ShipFlightColliderSwap] '" + rootName +
                    "' no tiene colliders en " + gameObject.name
                );
            }

            return group;
        }

        private void SetGroupEnabled(ColliderGroup group, bool enabled)
        {
            // Comparing activeSelf first avoids calling SetActive when nothing would change.
            if (group.Root != null && group.Root.activeSelf != enabled)
            {
                group.Root.SetActive(enabled);
            }

            if (group.Colliders == null)
                return;

            foreach (Collider col in group.Colliders)
            {
                if (col != null)
                {
                    col.enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Depth-first pre-order search that checks the parent itself first and returns the first
        /// case-insensitive match, so the ship's own object can match.
        /// </summary>
        private Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
                return null;

            if (parent.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
                return parent;

            foreach (Transform child in parent)
            {
                Transform found = FindChildRecursive(child, childName);

                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
